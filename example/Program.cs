/*
 * Acts as a minimal WPF host for the plug-in. Main fills a Unity container with Prism's event and
 * region services and the shared services, then runs the plug-in module by hand. It builds a
 * toolbar above the plug-in's TopView and MainContent. When the window loads, it connects every
 * controller the native library lists. The toolbar handlers publish request events and read the
 * payload straight after Publish, so they depend on a subscriber filling it during that call. The
 * static aggregator, device register and device list are shared by all handlers.
 */
using System;
using System.Collections.ObjectModel;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using Telerik.Windows.Controls;
using Thorlabs.MCM301.Plugin;
using Thorlabs.MCM301.Plugin.Localization;
using Thorlabs.MCM301.Plugin.Model;
using Thorlabs.MCM301.Plugin.View;
using Thorlabs.MCM301.Shared.Common;
using Thorlabs.MCM301.Shared.Event;
using Thorlabs.MCM301.Shared.Interfaces;
using Thorlabs.MCM301.Shared.SoftwareUpdateService;

namespace Thorlabs.MCM301.Example
{
    /// <summary>
    /// Does the part of the desktop host that loads this plug-in, and no more: the container and
    /// its services, the plug-in's module, the main view, one connected device per controller
    /// that the native library lists, and the host's triggers.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Set once in Main; every handler publishes through it, so none may run before Main
        /// resolves it.
        /// </summary>
        private static IEventAggregator eventAggregator;
        /// <summary>
        /// The same instance is registered as ICommonServices, so the plug-in's lookups see the
        /// devices added here.
        /// </summary>
        private static readonly CommonServices commonServices = new CommonServices();
        /// <summary>
        /// Bound to the combo box, so each added device appears there at once; also walked on
        /// Closing.
        /// </summary>
        private static readonly ObservableCollection<DeviceDetail> devices = new ObservableCollection<DeviceDetail>();
        private static string language = "en-US";

        [STAThread]
        public static void Main()
        {
            var app = new Application();
            // The aggregator and the commands capture the UI thread's context when they are made.
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext());

            var container = new UnityContainerProvider();
            // Lets code the container did not construct resolve from this same container.
            ContainerLocator.SetContainerProvider(() => container);
            container.RegisterSingleton<IEventAggregator, EventAggregator>();
            container.RegisterSingleton<IRegionManager, RegionManager>();
            container.RegisterSingleton<IRegionBehaviorFactory, RegionBehaviorFactory>();
            // A singleton, so the mappings the module adds in OnInitialized stay in the one
            // instance resolved later.
            container.RegisterSingleton<RegionAdapterMappings>();
            container.RegisterInstance<ICommonServices>(commonServices);
            container.RegisterSingleton<IFirmwareVersionCheckAndUpdateService, FirmwareUpdateService>();
            // The aggregator is a singleton, so the plug-in resolves this same instance.
            eventAggregator = container.Resolve<IEventAggregator>();

            var module = new MCM301PluginModule();
            module.RegisterTypes(container);
            // Must come after the registrations above, because OnInitialized resolves the adapter
            // mappings. Must also come before TopView and MainContent are resolved, so their
            // regions find the adapters.
            module.OnInitialized(container);

            var selected = new ComboBox { Width = 120, DisplayMemberPath = nameof(DeviceDetail.SerialNumber), ItemsSource = devices };
            var newName = new TextBox { Width = 120 };
            var toolbar = new StackPanel { Orientation = Orientation.Horizontal };
            toolbar.Children.Add(selected);
            // When nothing is selected, null is passed and the method returns early.
            AddButton(toolbar, "Settings", () => ShowSettings(selected.SelectedItem as DeviceDetail));
            AddButton(toolbar, "Info", () => ShowInfo(selected.SelectedItem as DeviceDetail));
            toolbar.Children.Add(newName);
            AddButton(toolbar, "Rename", () =>
            {
                if (selected.SelectedItem is DeviceDetail device)
                {
                    // The setter raises PropertyChanged only when the text differs.
                    device.FriendlyName = newName.Text;
                }
            });
            AddButton(toolbar, "Theme", ToggleTheme);
            AddButton(toolbar, "Language", () =>
            {
                language = language == "en-US" ? "zh-CN" : "en-US";
                // Only these two names are accepted; ChangeLanguage ignores any other.
                PluginLocalizationService.GetInstance().ChangeLanguage(language);
            });

            var root = new DockPanel();
            DockPanel.SetDock(toolbar, Dock.Top);
            root.Children.Add(toolbar);
            var topView = container.Resolve<TopView>();
            DockPanel.SetDock(topView, Dock.Top);
            root.Children.Add(topView);
            // As the DockPanel's last child, MainContent fills the space left below the toolbar
            // and TopView.
            root.Children.Add(container.Resolve<MainContent>());

            var window = new Window { Title = "MCM301 example host", Width = 900, Height = 700, Content = root };
            window.Loaded += (s, e) =>
            {
                // Runs after the views are built and shown, so subscriptions made while building
                // them receive each ConnectDeviceEvent.
                ConnectListedControllers();
                selected.SelectedIndex = 0;
            };
            window.Closing += (s, e) =>
            {
                // The cast holds because every Plugin added in ConnectListedControllers is an
                // MCM301Plugin.
                foreach (var device in devices)
                {
                    ((MCM301PluginController)device.Plugin.GetControler()).Disconnect();
                }
            };
            app.Run(window);
        }

        private static void AddButton(Panel panel, string text, Action action)
        {
            var button = new Button { Content = text, Margin = new Thickness(4, 0, 0, 0) };
            button.Click += (s, e) => action();
            panel.Children.Add(button);
        }

        /// <summary>
        /// The host keeps each device under its serial number.
        /// </summary>
        private static void ConnectListedControllers()
        {
            var buffer = new byte[1024];
            // A result of zero means no controllers were found; a negative result is an error.
            // Both leave the list empty.
            if (MCM301CommandProvider.List(buffer, buffer.Length) <= 0)
            {
                return;
            }
            // TrimEnd drops the unused NUL tail of the buffer, and RemoveEmptyEntries drops empty
            // pieces. For example, "SN1,SN2" followed by NULs yields SN1 and SN2.
            foreach (var serialNumber in Encoding.ASCII.GetString(buffer).TrimEnd('\0').Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var device = new DeviceDetail { SerialNumber = serialNumber, FriendlyName = "MCM301", Plugin = new MCM301Plugin(serialNumber) };
                devices.Add(device);
                commonServices.AddDeviceDetail(serialNumber, device);
                // Published after the device is in the register, so a subscriber calling
                // GetDeviceDetail with DeviceDetailNo finds it.
                eventAggregator.GetEvent<ConnectDeviceEvent>().Publish(new DeviceStatus { State = ConnectState.Connected, DeviceDetailNo = serialNumber });
            }
        }

        private static void ShowSettings(DeviceDetail device)
        {
            if (device == null)
            {
                return;
            }
            var info = new ReqOptionViewEventInfo { DeviceDetail = device };
            eventAggregator.GetEvent<ReqOptionViewEvent>().Publish(info);
            // The subscriber must set OptionView during Publish; if it is unset or another type,
            // no dialog opens.
            if (info.OptionView is not DeviceSettingView view)
            {
                return;
            }
            var window = new Window { Title = "Settings", Content = view, Width = 700, Height = 600, Owner = Application.Current.MainWindow };
            // Kept in a variable so the very same delegate can be unsubscribed.
            Action<OptionSetEventInfo> close = i => window.Close();
            // The reference is held strongly, so it must be removed in Closed. The filter closes
            // the dialog only on this device's Apply/OK/Cancel events that ask for a close.
            eventAggregator.GetEvent<OptionSetEvent>().Subscribe(close, ThreadOption.UIThread, true, i => i.serialNumber == device.SerialNumber && i.NeedCloseWindow);
            window.Closed += (s, e) =>
            {
                eventAggregator.GetEvent<OptionSetEvent>().Unsubscribe(close);
                view.Dispose();
            };
            // Blocks until the dialog closes, which unsubscribes the handler and disposes the
            // view.
            window.ShowDialog();
        }

        private static void ShowInfo(DeviceDetail device)
        {
            if (device == null)
            {
                return;
            }
            var info = new ReqHardwareInfoEventInfo { SerialNumber = device.SerialNumber };
            eventAggregator.GetEvent<ReqHardwareInfoEvent>().Publish(info);
            // Any version no subscriber filled in stays null and shows as empty text.
            MessageBox.Show($"Package {info.PackageVersion}\nFirmware {info.FirmwareVersion}\nCPLD {info.CPLDVersion}\nLUT {info.LUTVersion}", device.SerialNumber);
        }

        /// <summary>
        /// The host's palette sets the icon brush; the plug-in follows CurrentTheme and the event.
        /// </summary>
        private static void ToggleTheme()
        {
            // Flips 0 to 1 and any other value to 0.
            int theme = ThemeColorControlManager.CurrentTheme == 0 ? 1 : 0;
            Application.Current.Resources[FluentResourceKey.IconBrush] = new SolidColorBrush(theme == 0 ? Colors.Black : Colors.White);
            // CurrentTheme is set before publishing, so subscribers that read it see the new
            // theme.
            ThemeColorControlManager.CurrentTheme = theme;
            eventAggregator.GetEvent<ThemeChangedEvent>().Publish(theme);
        }
    }
}
