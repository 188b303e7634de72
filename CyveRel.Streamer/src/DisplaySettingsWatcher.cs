/*
 * Turns screen-parameter notifications into a debounced DisplaySettingsChanged event. The first
 * notification arms a one-shot 100 ms timer and later ones are ignored until it fires. The timer
 * callback raises the event and completes the pending wait, if there is one. Initialize must run
 * for notifications to arrive; Shutdown removes the observer and disarms the timer.
 */
using AppKit;
using Foundation;

namespace CyveRel.Streamer;

public static class DisplaySettingsWatcher
{
    /// <summary>
    /// Created with no due time, so it stays idle until OnScreenParametersChanged arms it.
    /// </summary>
    private static readonly Timer _timer = new Timer(OnTimerCallback);

    private static NSObject _observer;

    private static TaskCompletionSource<bool> _tcs;

    /// <summary>
    /// 1 while the timer is armed. The callback resets it first, so a notification during the event
    /// handlers starts a new round.
    /// </summary>
    private static int _running;

    public static event EventHandler DisplaySettingsChanged;

    public static void Initialize()
    {
        _observer = NSNotificationCenter.DefaultCenter.AddObserver(NSApplication.DidChangeScreenParametersNotification, OnScreenParametersChanged);
    }

    public static void Shutdown()
    {
        try
        {
            NSObject observer = Interlocked.Exchange(ref _observer, null);

            if (observer != null)
            {
                NSNotificationCenter.DefaultCenter.RemoveObserver(observer);
                observer.Dispose();
            }
        }
        catch
        {
        }

        // Runs even if removing the observer threw, because that exception is swallowed above.
        _timer.Change(Timeout.Infinite, Timeout.Infinite);
    }

    public static Task WaitForDesktopChangeAsync(TimeSpan timeout)
    {
        // Each call replaces the shared source, so only the latest waiter is completed by the
        // timer. The returned task finishes on a change or on timeout, whichever comes first, and
        // does not say which.
        _tcs = new TaskCompletionSource<bool>();

        return Task.WhenAny(_tcs.Task, Task.Delay(timeout));
    }

    private static void OnTimerCallback(object state)
    {
        Interlocked.Exchange(ref _running, 0);

        DisplaySettingsChanged?.Invoke(null, EventArgs.Empty);

        _tcs?.TrySetResult(true);
    }

    private static void OnScreenParametersChanged(NSNotification notification)
    {
        if (Interlocked.CompareExchange(ref _running, 1, 0) == 0)
        {
            // this is a bit of a hack, but we need to wait for the display mode to change, before reporting the change to the clients
            _timer.Change(100, Timeout.Infinite);
        }
    }
}
