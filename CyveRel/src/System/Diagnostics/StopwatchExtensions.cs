/*
 * Converts a Stopwatch's elapsed ticks into whole microseconds.
 */
using System.Diagnostics;

namespace System.Diagnostics
{
    public static partial class StopwatchExtensions
    {
        /// <summary>
        /// Frequency is ticks per second, so a 10 MHz counter gives 0.1 here and 25 ticks become 2
        /// microseconds after the truncating cast.
        /// </summary>
        public static readonly double MicrosecondsPerTick = 1000000.0 / Stopwatch.Frequency;

        public static long ElapsedMicroseconds(this Stopwatch stopwatch)
        {
            return (long)(stopwatch.ElapsedTicks * MicrosecondsPerTick);
        }
    }
}
