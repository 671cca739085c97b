using System.ComponentModel;
using System.Runtime.CompilerServices;
using Thorlabs.PluginInterfaces;

namespace Thorlabs.MCM301.Shared.Common
{
    /// <summary>
    /// A connected device as the host knows it: its serial number, the name the user gives it and
    /// the plug-in that drives it.
    /// </summary>
    public class DeviceDetail : INotifyPropertyChanged
    {
        private string friendlyName;

        public event PropertyChangedEventHandler PropertyChanged;

        public string SerialNumber { get; set; }

        public string FriendlyName
        {
            get => friendlyName;
            set
            {
                if (friendlyName != value)
                {
                    friendlyName = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FriendlyName)));
                }
            }
        }

        public IPlugin Plugin { get; set; }
    }

    public enum ConnectState
    {
        Connected,
        Disconnected
    }

    /// <summary>
    /// DeviceDetailNo is the key under which the host's ICommonServices keeps the device.
    /// </summary>
    public class DeviceStatus
    {
        public ConnectState State { get; set; }
        public string DeviceDetailNo { get; set; }
    }
}
