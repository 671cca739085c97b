// Stand-in for the Prism library, written from this project's callers.
using System;
using System.Collections.Generic;

namespace Prism.Regions
{
    /// <summary>
    /// Builds the region for a control and ties the region's views to the control.
    /// </summary>
    public interface IRegionAdapter
    {
        IRegion Initialize(object regionTarget, string regionName);
    }

    /// <summary>
    /// Region behaviours; this project uses none, but adapters are built with a factory.
    /// </summary>
    public interface IRegionBehaviorFactory
    {
    }

    public class RegionBehaviorFactory : IRegionBehaviorFactory
    {
    }

    /// <summary>
    /// Base of the adapters for controls of type T.
    /// </summary>
    public abstract class RegionAdapterBase<T> : IRegionAdapter
    {
        protected RegionAdapterBase(IRegionBehaviorFactory regionBehaviorFactory)
        {
        }

        /// <summary>
        /// Creates the region, names it and adapts it to the control.
        /// </summary>
        public IRegion Initialize(object regionTarget, string regionName)
        {
            IRegion region = CreateRegion();
            region.Name = regionName;
            Adapt(region, (T)regionTarget);
            return region;
        }

        protected abstract void Adapt(IRegion region, T regionTarget);

        protected abstract IRegion CreateRegion();
    }

    /// <summary>
    /// Which adapter serves which control type.
    /// </summary>
    public class RegionAdapterMappings
    {
        private readonly Dictionary<Type, IRegionAdapter> mappings = new Dictionary<Type, IRegionAdapter>();

        public void RegisterMapping(Type controlType, IRegionAdapter adapter)
        {
            mappings[controlType] = adapter;
        }

        /// <summary>
        /// The adapter of the type or of its nearest base type that has one; throws when none has.
        /// </summary>
        public IRegionAdapter GetMapping(Type controlType)
        {
            for (Type type = controlType; type != null; type = type.BaseType)
            {
                if (mappings.TryGetValue(type, out IRegionAdapter adapter))
                {
                    return adapter;
                }
            }
            throw new KeyNotFoundException($"No region adapter is registered for {controlType}.");
        }
    }
}
