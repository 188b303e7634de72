/*
 * Slows down repeated calls with a delay that grows exponentially: a call made less than the
 * configured number of seconds after the previous one waits before returning, and each
 * back-to-back hit raises the exponent until it reaches the cap.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace CyveRel.Core
{
    public class BasicRateLimiter
    {
        private readonly int _seconds;
        private readonly int _maxExponent;
        private long _lastAttemptTime;
        private int _limitReachCount;

        public BasicRateLimiter(int seconds, int maxExponent)
        {
            _seconds = seconds;
            _maxExponent = maxExponent;
            _lastAttemptTime = 0;
            _limitReachCount = 0;
        }

        public async Task LimitAsync()
        {
            var timestamp = Stopwatch.GetTimestamp();
            // Elapsed time since the last recorded attempt, in seconds, taken from Stopwatch ticks
            // divided by the tick frequency.
            if (((timestamp - _lastAttemptTime) / (double)Stopwatch.Frequency) < _seconds)
            {
                _limitReachCount++;
                // With seconds = 2 and maxExponent = 3, successive rapid calls wait 2, 4, 8, 8
                // seconds. The window restarts when the delay ends.
                await Task.Delay((int)Math.Pow(_seconds, Math.Min(_maxExponent, _limitReachCount)) * 1000).ConfigureAwait(false);
                _lastAttemptTime = Stopwatch.GetTimestamp();
            }
            else
            {
                // A call outside the window resets the backoff, so the next rapid call starts
                // again at exponent 1.
                _limitReachCount = 0;
                _lastAttemptTime = timestamp;
            }
        }
    }
}
