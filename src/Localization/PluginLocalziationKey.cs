namespace Thorlabs.MCM301.Plugin.Localization
{
    /// <summary>
    /// Keys of the plug-in's texts. Each name is a key in the string tables
    /// Localization/en-US.txt and Localization/zh-CN.txt.
    /// </summary>
    public enum PluginLocalziationKey
    {
        ConfirmMessage,
        Confirm,
        MovingForward,
        MovingBackward,
        Empty,
        AlwaysSetTooltip,
        NormalSetTooltip,
        None,
        SoftwareLimitTooltip,
        HardwareLimitTooltip,
        HomeFailedTooltip
    }
}
