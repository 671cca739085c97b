namespace Thorlabs.MCM301.Shared.ObjectModel
{
    /// <summary>
    /// Display units. Linear units run up to um and are powers of ten of a nanometre, one enum
    /// step per factor of ten from nm (Microinch and Inch are converted by their own factors); um
    /// and urad stand for encoder counts. Rotation units start at rad. Stored as a byte in the
    /// device's unit file.
    /// </summary>
    public enum Units
    {
        nm = 0,
        Micrometer = 3,
        Millimeter = 6,
        Millimetres = Millimeter,
        Centimetre = 7,
        Meter = 9,
        Microinch = 10,
        Inch = 11,
        um = 12,
        rad = 13,
        Radian = rad,
        deg = 14,
        Degree = deg,
        Degrees = deg,
        Arcminute = 15,
        Rotations = 16,
        urad = 17,
        nrad = 18
    }
}
