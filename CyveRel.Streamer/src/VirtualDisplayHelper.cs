/*
 * Adds virtual displays to the macOS desktop through the CGVirtualDisplay bindings and removes
 * them again. InitializeAsync tops the active display count up to a requested number within one
 * display configuration. AddAsync adds one more display, up to the headset's limit. Both start
 * waiting for a desktop change before committing and return that wait. Add gives each display its
 * own serial dispatch queue and pushes it onto a stack only if its mode list is accepted, so
 * Remove and Shutdown release the most recently added display first.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using CoreFoundation;
using CoreGraphics;
using CyveRel.Core;
using CyveRel.Mobile;
using CyveRel.Streamer.Bindings;
using Xenko.Core.Mathematics;
using Xenko.VR;

namespace CyveRel.Streamer;

public static class VirtualDisplayHelper
{
    /// <summary>
    /// Pairs a display with the queue it was created on so both are released together.
    /// </summary>
    private struct VirtualDisplay
    {
        public CGVirtualDisplay Display { get; }
        public DispatchQueue Queue { get; }

        public VirtualDisplay(CGVirtualDisplay display, DispatchQueue queue)
        {
            Display = display;
            Queue = queue;
        }

        public void Dispose()
        {
            Display.Dispose();
            Queue.Dispose();
        }
    }

    private const string Name = "CyveRel Monitor";
    private static readonly TimeSpan DesktopChangeWaitTime = TimeSpan.FromSeconds(5d);
    /// <summary>
    /// Upper bound handed to every descriptor. No mode in the list exceeds 5120 wide or 2234 high.
    /// </summary>
    private static readonly Size2 MaxResolution = new Size2(5120, 2234);
    /// <summary>
    /// The same physical size is reported for every display.
    /// </summary>
    private static readonly CGSize SizeInMillimeters = new CGSize(160f, 90f);
    /// <summary>
    /// Every display gets this same list. 2560x1440 at 120 Hz comes first, then each resolution at
    /// 120, 90, 80, 72 and 60 Hz, with the remaining 2560x1440 rates listed after 2560x1600.
    /// </summary>
    private static readonly CGVirtualDisplayMode[] _modes = new CGVirtualDisplayMode[]
    {
        new CGVirtualDisplayMode(2560, 1440, 120.0),
        new CGVirtualDisplayMode(5120, 1440, 120.0),
        new CGVirtualDisplayMode(5120, 1440, 90.0),
        new CGVirtualDisplayMode(5120, 1440, 80.0),
        new CGVirtualDisplayMode(5120, 1440, 72.0),
        new CGVirtualDisplayMode(5120, 1440, 60.0),
        new CGVirtualDisplayMode(3840, 2160, 120.0),
        new CGVirtualDisplayMode(3840, 2160, 90.0),
        new CGVirtualDisplayMode(3840, 2160, 80.0),
        new CGVirtualDisplayMode(3840, 2160, 72.0),
        new CGVirtualDisplayMode(3840, 2160, 60.0),
        new CGVirtualDisplayMode(3456, 2234, 120.0),
        new CGVirtualDisplayMode(3456, 2234, 90.0),
        new CGVirtualDisplayMode(3456, 2234, 80.0),
        new CGVirtualDisplayMode(3456, 2234, 72.0),
        new CGVirtualDisplayMode(3456, 2234, 60.0),
        new CGVirtualDisplayMode(3024, 1964, 120.0),
        new CGVirtualDisplayMode(3024, 1964, 90.0),
        new CGVirtualDisplayMode(3024, 1964, 80.0),
        new CGVirtualDisplayMode(3024, 1964, 72.0),
        new CGVirtualDisplayMode(3024, 1964, 60.0),
        new CGVirtualDisplayMode(2880, 1800, 120.0),
        new CGVirtualDisplayMode(2880, 1800, 90.0),
        new CGVirtualDisplayMode(2880, 1800, 80.0),
        new CGVirtualDisplayMode(2880, 1800, 72.0),
        new CGVirtualDisplayMode(2880, 1800, 60.0),
        new CGVirtualDisplayMode(2560, 1664, 120.0),
        new CGVirtualDisplayMode(2560, 1664, 90.0),
        new CGVirtualDisplayMode(2560, 1664, 80.0),
        new CGVirtualDisplayMode(2560, 1664, 72.0),
        new CGVirtualDisplayMode(2560, 1664, 60.0),
        new CGVirtualDisplayMode(2560, 1600, 120.0),
        new CGVirtualDisplayMode(2560, 1600, 90.0),
        new CGVirtualDisplayMode(2560, 1600, 80.0),
        new CGVirtualDisplayMode(2560, 1600, 72.0),
        new CGVirtualDisplayMode(2560, 1600, 60.0),
        new CGVirtualDisplayMode(2560, 1440, 90.0),
        new CGVirtualDisplayMode(2560, 1440, 80.0),
        new CGVirtualDisplayMode(2560, 1440, 72.0),
        new CGVirtualDisplayMode(2560, 1440, 60.0),
        new CGVirtualDisplayMode(1920, 1080, 120.0),
        new CGVirtualDisplayMode(1920, 1080, 90.0),
        new CGVirtualDisplayMode(1920, 1080, 80.0),
        new CGVirtualDisplayMode(1920, 1080, 72.0),
        new CGVirtualDisplayMode(1920, 1080, 60.0)
    };

    /// <summary>
    /// Stack of created displays; its count also drives the numbering in Add.
    /// </summary>
    private static readonly ConcurrentStack<VirtualDisplay> _displays = new ConcurrentStack<VirtualDisplay>();

    public static unsafe Task InitializeAsync(int monitorCount)
    {
        // With a null buffer the call only reports how many displays are active, physical ones
        // included.
        CoreGraphics.CGGetActiveDisplayList(CoreGraphics.MaxDisplays, null, out var displayCount);
        // Requesting 3 with 1 active gives 2 to add; zero or a negative result means nothing to
        // do.
        int missingCount = monitorCount - displayCount;
        if (missingCount <= 0)
        {
            return Task.CompletedTask;
        }

        // Started before the configuration is committed, so a desktop change caused by the commit
        // cannot happen before the watcher is listening; this wait is the returned task.
        Task task = DisplaySettingsWatcher.WaitForDesktopChangeAsync(DesktopChangeWaitTime);
        CoreGraphics.CGBeginDisplayConfiguration(out var pConfigRef);
        for (int i = 0; i < missingCount; i++)
        {
            Add(pConfigRef);
        }

        // ForAppOnly keeps the configuration for this app's lifetime only, whereas AddAsync
        // commits Permanently.
        CoreGraphics.CGCompleteDisplayConfiguration(pConfigRef, CoreGraphics.CGConfigureOption.ForAppOnly);
        return task;
    }

    public static void Shutdown()
    {
        // Drains the stack and ignores dispose failures, so each remaining display gets an
        // attempt.
        while (_displays.TryPop(out VirtualDisplay display))
        {
            try
            {
                display.Dispose();
            }
            catch
            {
            }
        }
    }

    public static unsafe Task AddAsync()
    {
        CoreGraphics.CGGetActiveDisplayList(CoreGraphics.MaxDisplays, null, out var displayCount);
        // Counts all active displays, so physical monitors use up part of the headset's limit.
        if (displayCount >= SharedMobileSettings.Default.HmdType.GetMaxMonitorCount())
        {
            return Task.CompletedTask;
        }

        Task task = DisplaySettingsWatcher.WaitForDesktopChangeAsync(DesktopChangeWaitTime);
        CoreGraphics.CGBeginDisplayConfiguration(out var pConfigRef);
        Add(pConfigRef);
        CoreGraphics.CGCompleteDisplayConfiguration(pConfigRef, CoreGraphics.CGConfigureOption.Permanently);
        return task;
    }

    public static void Remove()
    {
        // Pops the newest display; does nothing when the stack is empty.
        if (_displays.TryPop(out VirtualDisplay display))
        {
            display.Dispose();
        }
    }

    private static void Add(nint config)
    {
        // Numbering follows the stack size: with 2 displays held, index 3 gives queue
        // "DisplayQueue3", serial 11003 and name "CyveRel Monitor 3". After a Remove, the next Add
        // reuses the freed number.
        int index = _displays.Count + 1;
        DispatchQueue.Attributes attributes = new DispatchQueue.Attributes
        {
            Concurrent = false,
            QualityOfService = DispatchQualityOfService.UserInitiated,
            RelativePriority = -2
        };
        DispatchQueue dispatchQueue = new DispatchQueue("DisplayQueue" + index, attributes);
        int serialNumber = 11000 + index;
        CGVirtualDisplayDescriptor descriptor = new CGVirtualDisplayDescriptor
        {
            VendorID = 11000,
            SerialNum = serialNumber,
            Name = $"{Name} {index}",
            MaxPixelsWide = MaxResolution.Width,
            MaxPixelsHigh = MaxResolution.Height,
            SizeInMillimeters = SizeInMillimeters,
            Queue = dispatchQueue
        };
        try
        {
            // SerialNumber is set in addition to SerialNum only when HasMacOSBigSur holds.
            if (Environment.OSVersion.HasMacOSBigSur())
            {
                descriptor.SerialNumber = serialNumber;
            }

            VirtualDisplay virtualDisplay = new VirtualDisplay(new CGVirtualDisplay(descriptor), dispatchQueue);
            CGVirtualDisplaySettings settings = new CGVirtualDisplaySettings
            {
                Modes = _modes,
                HiDPI = 0
            };
            try
            {
                // On success the display is kept; otherwise it and its queue are released at once.
                if (virtualDisplay.Display.ApplySettings(settings))
                {
                    // Passes 0, the CoreGraphics null display, as the mirror source, so the new
                    // display is set to extend the desktop rather than mirror another display.
                    CoreGraphics.CGConfigureDisplayMirrorOfDisplay(config, virtualDisplay.Display.DisplayID, 0);
                    _displays.Push(virtualDisplay);
                }
                else
                {
                    virtualDisplay.Dispose();
                }
            }
            finally
            {
                // The settings and the descriptor are disposed whether or not the display was
                // kept.
                settings.Dispose();
            }
        }
        finally
        {
            descriptor.Dispose();
        }
    }
}
