/*
 * Declares two host services: looking up a connected device by its detail number, and requesting a
 * firmware update check from a device's versions.
 */
using Thorlabs.MCM301.Shared.Common;
using Thorlabs.MCM301.Shared.SoftwareUpdateService;

namespace Thorlabs.MCM301.Shared.Interfaces
{
    public interface ICommonServices
    {
        DeviceDetail GetDeviceDetail(string deviceDetailNo);
    }

    public interface IFirmwareVersionCheckAndUpdateService
    {
        void RequestFirmwareUpdateCheck(DeviceVersionInfo deviceVersionInfo);
    }
}
