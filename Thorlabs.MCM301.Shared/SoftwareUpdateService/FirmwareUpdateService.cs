using System;
using Thorlabs.MCM301.Shared.Helper;
using Thorlabs.MCM301.Shared.Interfaces;

namespace Thorlabs.MCM301.Shared.SoftwareUpdateService
{
    public class DeviceVersionInfo
    {
        public string SerialNumber { get; set; }
        public string FirmwareVersion { get; set; }
        public string CPLDVersion { get; set; }
        public string LUTVersion { get; set; }
    }

    /// <summary>
    /// The update server is out of reach here, so a check request is only logged.
    /// </summary>
    public class FirmwareUpdateService : IFirmwareVersionCheckAndUpdateService
    {
        public void RequestFirmwareUpdateCheck(DeviceVersionInfo deviceVersionInfo)
        {
            LogHelper.Info(deviceVersionInfo.SerialNumber, $"firmware update check requested: firmware {deviceVersionInfo.FirmwareVersion}, CPLD {deviceVersionInfo.CPLDVersion}, LUT {deviceVersionInfo.LUTVersion}");
        }

        /// <summary>
        /// Compares dotted versions part by part as numbers; a missing part counts as 0, so
        /// "7.1" equals "7.1.0" and "7.10.0" is above "7.9.0". Below 0, 0 or above 0 as a is
        /// lower than, equal to or higher than b.
        /// </summary>
        public static int SortVersion(string a, string b)
        {
            var partsA = a.Split('.');
            var partsB = b.Split('.');
            for (int i = 0; i < Math.Max(partsA.Length, partsB.Length); i++)
            {
                int partA = i < partsA.Length ? int.Parse(partsA[i]) : 0;
                int partB = i < partsB.Length ? int.Parse(partsB[i]) : 0;
                if (partA != partB)
                {
                    return partA.CompareTo(partB);
                }
            }
            return 0;
        }
    }
}
