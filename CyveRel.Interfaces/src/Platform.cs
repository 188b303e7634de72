namespace CyveRel.Interfaces
{
    /// <summary>
    /// The headset's store platform, sent as one byte. Meta's value is the lowest and goes by the
    /// older names too, so comparisons such as "&lt;= Meta" take them all.
    /// </summary>
    public enum Platform : byte
    {
        Meta = 0,
        MetaVR = Meta,
        OculusPCVR = Meta,
        Quest = Meta,
        Pico = 1,
        Google = 2,
        Vive = 3,
        PFD = 4,
    }
}
