/*
 * Checks three core helpers: settings saved to a JSON file in the temp folder, a dispatcher that
 * runs queued work on the thread that pumps it, and microsecond conversions on TimeSpan. The
 * settings test saves through the shared Default instance and reads back into a fresh one, so the
 * file Save writes must be the one Reload reads. The dispatcher test owns a thread that calls
 * RunCallbacks in a loop until a volatile flag tells it to stop.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CyveRel.Core;

namespace CyveRel.Tests;

public class CoreTests
{
    public class FileSettings : SerializedSettingsBase<FileSettings>
    {
        /// <summary>
        /// The process id in the name keeps test processes running at the same time from sharing
        /// one file.
        /// </summary>
        public static readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"FileSettings-{Environment.ProcessId}.json");

        [DefaultValue(5)]
        public int Count { get; set; } = 5;

        [DefaultValue("none")]
        public string Name { get; set; } = "none";

        protected override string GetFileName() => Path;
    }

    [Fact]
    public void SerializedSettingsAreSavedAndReadBackWithDefaults()
    {
        var settings = SettingsBase<FileSettings>.Default;
        settings.Name = "saved";
        settings.Count = 5;
        settings.Save();

        // The default is left out of the file and filled in again on reading.
        Assert.DoesNotContain("Count", File.ReadAllText(FileSettings.Path));
        // The non-default values on the fresh instance show that Reload overwrites Name from the
        // file and puts the missing Count back to 5 instead of keeping 9.
        var copy = new FileSettings { Count = 9, Name = "other" };
        copy.Reload();
        Assert.Equal("saved", copy.Name);
        Assert.Equal(5, copy.Count);
        File.Delete(FileSettings.Path);
    }

    [Fact]
    public async Task DispatcherRunsWorkOnItsThread()
    {
        DispatcherSlim dispatcher = null;
        Thread dispatcherThread = null;
        var ready = new ManualResetEventSlim();
        var stop = false;
        var thread = new Thread(() =>
        {
            // The dispatcher is created on the thread that will pump it. ready is set only after
            // both fields are written, so the test thread sees them once Wait returns.
            dispatcher = new DispatcherSlim();
            dispatcherThread = Thread.CurrentThread;
            ready.Set();
            // The Volatile.Read pairs with the Volatile.Write below so the loop sees the stop
            // request. Each pass drains the queued callbacks and then sleeps 1 ms.
            while (!Volatile.Read(ref stop))
            {
                dispatcher.RunCallbacks();
                Thread.Sleep(1);
            }
        });
        thread.Start();
        ready.Wait();

        Assert.Same(dispatcherThread, dispatcher.Invoke(() => Thread.CurrentThread));
        Thread ranOn = null;
        // WaitAsync limits the wait to 5 seconds, so a dispatcher that never runs the work fails
        // the test instead of hanging it.
        await dispatcher.InvokeAsync(() => { ranOn = Thread.CurrentThread; }).WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Same(dispatcherThread, ranOn);
        // What the work throws reaches the waiting caller, and the dispatcher goes on.
        await Task.Run(() => Assert.Throws<InvalidOperationException>(() => dispatcher.Invoke(() => throw new InvalidOperationException()))).WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(2, dispatcher.Invoke(() => 2));
        Volatile.Write(ref stop, true);
        thread.Join();
    }

    [Fact]
    public void TimeSpanMicrosecondsRoundTrip()
    {
        // 1500 microseconds equals 1.5 ms, and 2.5 ms reads back as 2500 microseconds.
        Assert.Equal(TimeSpan.FromMilliseconds(1.5), TimeSpanExtensions.FromMicroseconds(1500));
        Assert.Equal(2500, TimeSpan.FromMilliseconds(2.5).GetTotalMicroseconds());
    }
}
