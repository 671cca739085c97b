namespace Thorlabs.MCM301.Plugin.Model
{
    /// <summary>
    /// Level of a setting page, shown as a mark beside its tab header. Invalid shows no mark.
    /// </summary>
    public enum SetLevelEnums
    {
        Invalid,
        Normal,
        Always
    }
}
