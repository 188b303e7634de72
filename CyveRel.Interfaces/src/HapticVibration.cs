namespace CyveRel.Interfaces
{
    /// <summary>
    /// A controller vibration sent with a frame: duration in nanoseconds, frequency in hertz and
    /// amplitude from 0 to 1.
    /// </summary>
    public struct HapticVibration
    {
        public long Duration;
        public float Frequency;
        public float Amplitude;
    }
}
