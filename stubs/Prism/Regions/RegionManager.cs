// Stand-in for the Prism library, written from this project's callers.
using System.Windows;
using Prism.Ioc;

namespace Prism.Regions
{
    public interface IRegionManager
    {
        IRegionCollection Regions { get; }
    }

    /// <summary>
    /// Holds regions by name, and the attached properties RegionName and RegionManager. Setting
    /// RegionName on an element builds its region at once with the adapter mapped to the
    /// element's type, and adds it to the element's RegionManager or, when that is not set, to
    /// the container's.
    /// </summary>
    public class RegionManager : IRegionManager
    {
        public IRegionCollection Regions { get; } = new RegionCollection();

        public static void SetRegionName(DependencyObject element, string regionName)
        {
            element.SetValue(Attached.RegionNameProperty, regionName);
        }

        public static string GetRegionName(DependencyObject element)
        {
            return (string)element.GetValue(Attached.RegionNameProperty);
        }

        public static void SetRegionManager(DependencyObject element, IRegionManager regionManager)
        {
            element.SetValue(Attached.RegionManagerProperty, regionManager);
        }

        public static IRegionManager GetRegionManager(DependencyObject element)
        {
            return (IRegionManager)element.GetValue(Attached.RegionManagerProperty);
        }

        /// <summary>
        /// The dependency properties live here, so that building and using a RegionManager never
        /// runs WPF's static set-up (the tests run without WPF).
        /// </summary>
        private static class Attached
        {
            public static readonly DependencyProperty RegionNameProperty = DependencyProperty.RegisterAttached(
                "RegionName", typeof(string), typeof(RegionManager), new PropertyMetadata(null, OnRegionNameChanged));

            public static readonly DependencyProperty RegionManagerProperty = DependencyProperty.RegisterAttached(
                "RegionManager", typeof(IRegionManager), typeof(RegionManager), new PropertyMetadata(null));

            private static void OnRegionNameChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
            {
                if (e.NewValue is not string regionName)
                {
                    return;
                }
                IContainerProvider container = ContainerLocator.Container;
                IRegionAdapter adapter = container.Resolve<RegionAdapterMappings>().GetMapping(element.GetType());
                IRegion region = adapter.Initialize(element, regionName);
                IRegionManager regionManager = GetRegionManager(element) ?? container.Resolve<IRegionManager>();
                regionManager.Regions.Add(regionName, region);
            }
        }
    }
}
