/*
 * Converts Stopwatch elapsed time into a microsecond-scale CMTime.
 */
namespace System.Diagnostics;

public static partial class StopwatchExtensions
{
    public static CoreMedia.CMTime ElapsedCMTime(this Stopwatch stopwatch)
    {
        // With 10,000,000 ticks per second, 25,000,000 ticks give 2,500,000/1,000,000, which is
        // 2.5 seconds.
        return new CoreMedia.CMTime((long)(stopwatch.ElapsedTicks * MicrosecondsPerTick), 1000000);
    }

    public static readonly double MicrosecondsPerTick = 1e6 / Stopwatch.Frequency;
}
