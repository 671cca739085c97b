using Prism.Events;
using Prism.Ioc;
using Thorlabs.MCM301.Shared.Common;
using Thorlabs.MCM301.Shared.Event;

namespace Thorlabs.MCM301.Plugin.Model
{
    /// <summary>
    /// Holds the open handle of one controller. The host keeps each device under its serial
    /// number, so that number is also the device detail number of the disconnect event.
    /// </summary>
    public class MCM301PluginController
    {
        private readonly string serialNumber;

        /// <summary>
        /// Negative when the controller could not be opened; every device call then fails.
        /// </summary>
        public int Hdl { get; }

        public MCM301PluginController(string serialNumber)
        {
            this.serialNumber = serialNumber;
            Hdl = MCM301CommandProvider.Open(serialNumber);
        }

        /// <summary>
        /// Closes the controller and tells the host, which removes its panel.
        /// </summary>
        public void Disconnect()
        {
            MCM301CommandProvider.Close(Hdl);
            ContainerLocator.Container.Resolve<IEventAggregator>().GetEvent<ConnectDeviceEvent>()
                .Publish(new DeviceStatus { State = ConnectState.Disconnected, DeviceDetailNo = serialNumber });
        }
    }
}
