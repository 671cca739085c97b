/*
 * Hosts a Prism region for one controller's settings content and owns the view model that drives
 * it. The constructor builds a region name for the controller, attaches it to settingView and
 * passes the same name to the view model. Dispose clears and unregisters that region, then
 * disposes the view model.
 */
using System;
using System.Windows.Controls;
using Prism.Events;
using Prism.Regions;
using Thorlabs.MCM301.Plugin.Model;
using Thorlabs.MCM301.Plugin.ViewModel;

namespace Thorlabs.MCM301.Plugin.View
{
    /// <summary>
    /// DeviceSettingView.xaml 的交互逻辑
    /// </summary>
    public partial class DeviceSettingView :UserControl, IDisposable
    {
        private string regionName;

        public DeviceSettingView(IEventAggregator eventAggregator, Controller controller, IRegionManager regionManager)
        {
            InitializeComponent();
            // Name plus serial number keeps regions of different controllers apart.
            regionName = "MCM301SettingView" + controller.ControllerName + controller.SerialNumber;
            RegionManager.SetRegionManager(this.settingView, regionManager);
            RegionManager.SetRegionName(this.settingView, regionName);
            DataContext = new DeviceSettingViewModel(controller, eventAggregator, regionManager, regionName);
        }

        public void Dispose()
        {
            IRegionManager regionManager = RegionManager.GetRegionManager(this.settingView);
            regionManager.Regions[regionName].RemoveAll();
            regionManager.Regions.Remove(regionName);
            if (DataContext is IDisposable dispose)
            {
                dispose.Dispose();
            }
        }
    }
}
