/*
 * Polls the general pasteboard's change count once a second on a repeating run-loop timer and
 * raises PasteboardChanged, with a null sender, whenever the count differs from the last value
 * seen. Initialize starts the timer and Shutdown stops and releases it.
 */
using System;
using AppKit;
using Foundation;

namespace CyveRel.Streamer
{
    internal static class PasteboardWatcher
    {
        private static NSTimer _timer = null;
        /// <summary>
        /// Starts at zero, so the first tick raises the event unless the pasteboard count is also
        /// zero.
        /// </summary>
        private static nint _changeCount;

        public static event EventHandler PasteboardChanged;

        public static void Initialize()
        {
            _timer = NSTimer.CreateRepeatingScheduledTimer(TimeSpan.FromSeconds(1), OnTimerCallback);
        }

        public static void Shutdown()
        {
            if (_timer is not null)
            {
                // The run loop keeps a scheduled timer until it is invalidated.
                _timer.Invalidate();
                _timer.Dispose();
                _timer = null;
            }
        }

        private static void OnTimerCallback(NSTimer timer)
        {
            var changeCount = NSPasteboard.GeneralPasteboard.ChangeCount;
            if (changeCount != _changeCount)
            {
                _changeCount = changeCount;
                PasteboardChanged?.Invoke(null, EventArgs.Empty);
            }
        }
    }
}
