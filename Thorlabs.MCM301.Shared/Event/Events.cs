using System.Collections.Generic;
using Prism.Events;
using Thorlabs.MCM301.Shared.Common;
using Thorlabs.MCM301.Shared.ObjectModel;

namespace Thorlabs.MCM301.Shared.Event
{
    /// <summary>
    /// A device was connected or disconnected.
    /// </summary>
    public class ConnectDeviceEvent : PubSubEvent<DeviceStatus>
    {
    }

    /// <summary>
    /// The host asks for a device's settings view; the subscriber fills OptionView.
    /// </summary>
    public class ReqOptionViewEvent : PubSubEvent<ReqOptionViewEventInfo>
    {
    }

    public class ReqOptionViewEventInfo
    {
        public DeviceDetail DeviceDetail { get; set; }
        public object OptionView { get; set; }
    }

    /// <summary>
    /// The settings dialog's Apply, OK or Cancel.
    /// </summary>
    public class OptionSetEvent : PubSubEvent<OptionSetEventInfo>
    {
    }

    public class OptionSetEventInfo
    {
        public OptionSetEventInfo(string serialNumber, bool needCloseWindow, bool needApplySet, bool needPersistToDevice, GenerateSetting generateSetting, List<object> optionSetting)
        {
            this.serialNumber = serialNumber;
            NeedCloseWindow = needCloseWindow;
            NeedApplySet = needApplySet;
            NeedPersistToDevice = needPersistToDevice;
            GenerateSetting = generateSetting;
            OptionSetting = optionSetting;
        }

        public string serialNumber { get; }
        public bool NeedCloseWindow { get; }
        public bool NeedApplySet { get; }
        public bool NeedPersistToDevice { get; }
        public GenerateSetting GenerateSetting { get; }
        public List<object> OptionSetting { get; }
    }

    /// <summary>
    /// The main settings page's values; the dictionaries are keyed by slot id.
    /// </summary>
    public class GenerateSetting
    {
        public byte DimValue { get; set; }
        public Units LinearUnit { get; set; }
        public Units RotationUnit { get; set; }
        public Dictionary<int, bool> EffectiveSet { get; } = new Dictionary<int, bool>();
        public Dictionary<int, string> SlotsNameDic { get; } = new Dictionary<int, string>();
        public Dictionary<int, bool> SetSoftwareLimitDic { get; } = new Dictionary<int, bool>();
        public Dictionary<int, int> EncoderCountDic { get; } = new Dictionary<int, int>();
        public Dictionary<int, (int?, int?)> SoftwareLimitDataDic { get; } = new Dictionary<int, (int?, int?)>();
    }

    /// <summary>
    /// The host asks for a device's versions; the subscriber fills them in.
    /// </summary>
    public class ReqHardwareInfoEvent : PubSubEvent<ReqHardwareInfoEventInfo>
    {
    }

    public class ReqHardwareInfoEventInfo
    {
        public string SerialNumber { get; set; }
        public string PackageVersion { get; set; }
        public string FirmwareVersion { get; set; }
        public string CPLDVersion { get; set; }
        public string LUTVersion { get; set; }
    }

    /// <summary>
    /// The host's theme changed; the payload is the new theme (0 light, 1 dark).
    /// </summary>
    public class ThemeChangedEvent : PubSubEvent<int>
    {
    }
}
