namespace Thorlabs.MCM301.Shared.ParameterType
{
    /// <summary>
    /// The motion whose speed limit is read or set.
    /// </summary>
    public enum SpeedChannel
    {
        jogging_movement,
        absolute_movement
    }
}
