/*
 * Hosts the device control panels and answers requests for a device's settings view. A connect
 * event arriving on the UI thread adds the device's DeviceDetail to the "ControlPanelArea" region
 * under its DeviceDetailNo, and a disconnect event removes it by that same name. An option-view
 * request is filled in place: the child of ContentPanel tagged with the device's serial number
 * supplies the Controller, and a DeviceSettingView is resolved for it. The background of sc
 * follows the theme.
 */
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Thorlabs.MCM301.Plugin.Model;
using Thorlabs.MCM301.Plugin.ViewModel;
using Thorlabs.MCM301.Shared.Common;
using Thorlabs.MCM301.Shared.Event;
using Thorlabs.MCM301.Shared.Interfaces;

namespace Thorlabs.MCM301.Plugin.View
{
    /// <summary>
    /// Interaction logic for MainContent.xaml
    /// </summary>
    public partial class MainContent : UserControl
    {
        private Brush LightBrush;
        private Brush DarkBrush;

        private IContainerProvider containerProvider;
        private IRegionManager regionManager;
        private ICommonServices commonServices;

        public MainContent(IEventAggregator eventAggregator, IContainerProvider containerProvider, IRegionManager regionManager, ICommonServices commonServices)
        {
            InitializeComponent();
            this.containerProvider = containerProvider;
            this.regionManager = regionManager;
            this.commonServices = commonServices;
            
            // Frozen brushes are immutable, so one instance can be shared on every theme switch
            // without being copied.
            LightBrush = new SolidColorBrush(Colors.White);
            DarkBrush = new SolidColorBrush(Colors.Black);
            LightBrush.Freeze();
            DarkBrush.Freeze();

            // Theme 0 picks the white brush; any other value, such as 1, picks the black one.
            sc.Background = ThemeColorControlManager.CurrentTheme == 0 ? LightBrush : DarkBrush;
            ThemeColorControlManager.CurrentThemeChanged += ThemeColorControlManager_CurrentThemeChanged;

            // With no ThreadOption the handler runs synchronously on the publisher's thread, so
            // the publisher can read OptionView straight after publishing. The true argument keeps
            // a strong reference to this subscriber.
            eventAggregator.GetEvent<ReqOptionViewEvent>().Subscribe(OptionLoadingEventExecute, true);

            eventAggregator.GetEvent<ConnectDeviceEvent>().Subscribe(ConnectDeviceEventExecute, ThreadOption.UIThread, true);
        }

        private void ConnectDeviceEventExecute(DeviceStatus obj)
        {
            // The region indexer expects "ControlPanelArea" to exist in the region manager.
            IRegion region = regionManager.Regions["ControlPanelArea"];
            if (obj.State == ConnectState.Disconnected)
            {
                // Views are named by DeviceDetailNo when added, so the lookup finds the panel for
                // the same device. A disconnect for a device that was never added returns null and
                // does nothing.
                var view = region.GetView(obj.DeviceDetailNo);
                if(view != null)
                    region.Remove(view);
            }
            else
            {
                // Every state other than Disconnected adds a view. A null detail from the services
                // is skipped, so no panel appears.
                DeviceDetail deviceDetail = commonServices.GetDeviceDetail(obj.DeviceDetailNo);
                if(deviceDetail != null)
                    region.Add(deviceDetail, obj.DeviceDetailNo);
            }
        }


        private void OptionLoadingEventExecute(ReqOptionViewEventInfo obj)
        {
            Controller controller = null;
            // Scans the children in order and stops at the first match. Children that are not
            // FrameworkElements, or whose Tag is not a string, are skipped. If nothing matches,
            // OptionView keeps whatever value it had.
            foreach (var child in ContentPanel.Children)
            {
                var element = child as FrameworkElement;
                if (element != null)
                {
                    string tag = element.Tag as string;
                    if (tag != null && tag == obj.DeviceDetail.SerialNumber)
                    {
                        // The cast throws if the matching element's DataContext is not a
                        // Controller.
                        controller = (Controller)element.DataContext;
                        // The (Type, object) pair tells the container to use this controller for
                        // the DeviceSettingView constructor parameter of type Controller.
                        obj.OptionView = containerProvider.Resolve<DeviceSettingView>((typeof(Controller), controller));
                        break;
                    }
                }
            }
        }

        private void ThemeColorControlManager_CurrentThemeChanged()
        {
            sc.Background = ThemeColorControlManager.CurrentTheme == 0 ? LightBrush : DarkBrush;
        }
            
    }
}
