namespace Thorlabs.MCM301.Shared.CustomEnum
{
    /// <summary>
    /// A slot's plug-and-play state as the device reports it. Enable and Attach name the same
    /// state as Normal, Unattach the same as Disable. Any other value the device reports is a
    /// status this program does not support.
    /// </summary>
    public enum ControlDeviceStatus
    {
        Normal = 0,
        Enable = Normal,
        Attach = Normal,
        Disable = 1,
        Unattach = Disable
    }

    /// <summary>
    /// Whether the slot's channel is enabled. Remote (Locked) is a disabled channel; Local
    /// (UnLocked) an enabled one.
    /// </summary>
    public enum ControlStatus
    {
        Remote = 0,
        Locked = Remote,
        Local = 1,
        UnLocked = Local
    }

    public enum StageStatus
    {
        Idle,
        Stop = Idle,
        HomingOrMoving,
        Moving = HomingOrMoving
    }

    public enum LimitState
    {
        Normal,
        OnHardwareClockwiseLimit,
        OnHardwareCounterClockwiseLimit,
        OnSoftwareClockwiseLimit,
        OnSoftwareCounterClockwiseLimit
    }
}
