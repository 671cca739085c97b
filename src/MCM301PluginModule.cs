using Prism.Ioc;
using Prism.Modularity;
using Prism.Regions;
using Thorlabs.MCM301.Plugin.Model;

namespace Thorlabs.MCM301.Plugin
{
    /// <summary>
    /// Run by the host once its container holds the event aggregator, region manager and adapter
    /// mappings.
    /// </summary>
    public class MCM301PluginModule : IModule
    {
        /// <summary>
        /// The plug-in's types are concrete and resolve without registration.
        /// </summary>
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
        }

        public void OnInitialized(IContainerProvider containerProvider)
        {
            var mappings = containerProvider.Resolve<RegionAdapterMappings>();
            mappings.RegisterMapping(typeof(ControlDevicePanel), containerProvider.Resolve<ControlDevicePanelRegionAdapter>());
            mappings.RegisterMapping(typeof(SettingDeviceItemsControl), containerProvider.Resolve<SettingDeviceItemsControlRegionAdapter>());
        }
    }
}
