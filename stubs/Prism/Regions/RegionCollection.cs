// Stand-in for the Prism library, written from this project's callers.
using System.Collections.Generic;

namespace Prism.Regions
{
    /// <summary>
    /// The regions of a region manager, by name.
    /// </summary>
    public interface IRegionCollection
    {
        /// <summary>
        /// The region of that name; throws KeyNotFoundException when there is none.
        /// </summary>
        IRegion this[string regionName] { get; }

        bool ContainsRegionWithName(string regionName);

        bool Remove(string regionName);

        /// <summary>
        /// Adds the region under the name, which it also gets as its Name; a name in use throws.
        /// </summary>
        void Add(string regionName, IRegion region);
    }

    internal class RegionCollection : IRegionCollection
    {
        private readonly Dictionary<string, IRegion> regions = new Dictionary<string, IRegion>();

        public IRegion this[string regionName]
        {
            get
            {
                lock (regions)
                {
                    if (!regions.TryGetValue(regionName, out IRegion region))
                    {
                        throw new KeyNotFoundException($"The region manager does not contain the {regionName} region.");
                    }
                    return region;
                }
            }
        }

        public bool ContainsRegionWithName(string regionName)
        {
            lock (regions)
            {
                return regions.ContainsKey(regionName);
            }
        }

        public bool Remove(string regionName)
        {
            lock (regions)
            {
                return regions.Remove(regionName);
            }
        }

        public void Add(string regionName, IRegion region)
        {
            region.Name = regionName;
            lock (regions)
            {
                regions.Add(regionName, region);
            }
        }
    }
}
