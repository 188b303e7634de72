namespace System
{
    public static class TimeSpanExtensions
    {
        public static TimeSpan FromMicroseconds(long value)
        {
            // Converts microseconds to ticks by dividing by the stopwatch factor, rounding to the
            // nearest tick.
            return new TimeSpan((long)Math.Round(value / StopwatchExtensions.TicksPerMicroseconds));
        }

        public static long GetTotalMicroseconds(TimeSpan value)
        {
            return (long)Math.Round(value.Ticks * StopwatchExtensions.TicksPerMicroseconds);
        }
    }
}
