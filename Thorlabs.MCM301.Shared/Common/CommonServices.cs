using System.Collections.Concurrent;
using Thorlabs.MCM301.Shared.Interfaces;

namespace Thorlabs.MCM301.Shared.Common
{
    /// <summary>
    /// The host's register of connected devices, keyed by device detail number.
    /// </summary>
    public class CommonServices : ICommonServices
    {
        private readonly ConcurrentDictionary<string, DeviceDetail> deviceDetails = new ConcurrentDictionary<string, DeviceDetail>();

        public void AddDeviceDetail(string deviceDetailNo, DeviceDetail deviceDetail)
        {
            deviceDetails[deviceDetailNo] = deviceDetail;
        }

        /// <summary>
        /// Null when no device is kept under the number.
        /// </summary>
        public DeviceDetail GetDeviceDetail(string deviceDetailNo)
        {
            return deviceDetails.TryGetValue(deviceDetailNo, out var deviceDetail) ? deviceDetail : null;
        }
    }
}
