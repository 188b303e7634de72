namespace System
{
    public static class TimeSpanExtensions
    {
        public static TimeSpan FromMicroseconds(long value)
        {
            // Converts microseconds to TimeSpan ticks (ten to a microsecond).
            return new TimeSpan(value * TimeSpan.TicksPerMicrosecond);
        }

        public static long GetTotalMicroseconds(this TimeSpan value)
        {
            return (long)Math.Round(value.Ticks / (double)TimeSpan.TicksPerMicrosecond);
        }
    }
}
