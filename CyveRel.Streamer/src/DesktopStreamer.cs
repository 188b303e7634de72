/*
 * Capture buffers arrive on a private dispatch queue and wait in a single pending slot. The thread
 * calling Update takes that slot and hands the buffer to the encoder. The encoder's FrameEncoded
 * callback sends the result and tunes the bitrate from how long the send took. ReleaseStreams sets
 * a released flag, and the next Update then rebuilds session, input, output and encoder under one
 * lock. Display, monitor-index and cursor events are subscribed in the constructor and removed in
 * Dispose. CreateEncoder and SendFrame are also used by VideoStreamer.
 */
using System.Diagnostics;
using AVFoundation;
using CoreFoundation;
using CoreMedia;
using CyveRel.Core;
using CyveRel.Mobile;
using CyveRel.Net;
using NLog;
using Xenko.Core.Mathematics;

namespace CyveRel.Streamer;

/// <summary>
/// Streams the monitor DynamicSettings.MonitorStartIndex points at: captures it, encodes each picture
/// on the update thread with the encoder StreamerSettings.PreferredCodec names, and sends every
/// encoded frame on the data channel behind its FrameMetadata. The streams are released after a codec,
/// monitor or display change and rebuilt by the next Update.
/// </summary>
public sealed class DesktopStreamer : AVCaptureVideoDataOutputSampleBufferDelegate
{
    private const int Framerate = 60;
    private static readonly Size2 MaxFrameSize = new(4096, 2304);
    private static readonly Logger Logger = LogManager.GetLogger("DesktopStreamer");

    /// <summary>
    /// Serializes ReleaseStreams and CreateStreams, which can be reached from the event handlers
    /// and from Update.
    /// </summary>
    private readonly object _lock = new();
    private readonly DispatchQueue _captureQueue = new("DesktopCapture");
    private readonly Stopwatch _sendClock = new();
    private AVCaptureSession? _session;
    private AVCaptureScreenInput? _input;
    private AVCaptureVideoDataOutput? _output;
    private VideoEncoder? _encoder;
    /// <summary>
    /// The newest captured sample not yet encoded; the capture queue and Update always swap it
    /// atomically, so each buffer is disposed by exactly one side.
    /// </summary>
    private CMSampleBuffer? _pending;
    private Size2 _frameSize;
    private bool _isHEVC;
    private int _targetBitrate;
    private int _frameIndex;
    private long _encodeStart;
    /// <summary>
    /// Starts true so the first Update builds the streams.
    /// </summary>
    private bool _released = true;
    private bool _disposed;

    public DesktopStreamer()
    {
        RefreshMonitors();
        DisplaySettingsWatcher.DisplaySettingsChanged += OnDisplaySettingsChanged;
        DynamicSettings.Default.MonitorStartIndexChanged += OnMonitorStartIndexChanged;
        DynamicSettings.Default.CursorVisibleChanged += OnCursorVisibleChanged;
    }

    public void Update()
    {
        if (_released)
        {
            CreateStreams();
        }

        var encoder = _encoder;
        if (DynamicSettings.Default.ForceKeyFrame)
        {
            // Cleared first so one request forces one key frame; with no encoder yet the request
            // is dropped.
            DynamicSettings.Default.ForceKeyFrame = false;
            encoder?.ForceKeyFrame();
        }

        // Taking the sample leaves null, so a capture arriving now fills a fresh slot instead of
        // touching this one.
        var sample = Interlocked.Exchange(ref _pending, null);
        if (sample == null || encoder == null)
        {
            // With nothing to encode, any sample is freed and the thread sleeps 1 ms so an idle
            // loop does not spin.
            sample?.Dispose();
            Thread.Sleep(1);
            return;
        }

        // OnFrameEncoded measures EncodeTime from this moment.
        _encodeStart = Stopwatch.GetTimestamp();
        encoder.Encode(sample.PresentationTimeStamp.Value, ++_frameIndex, sample);
    }

    /// <summary>
    /// Stops the capture and drops the encoder; the next Update rebuilds both.
    /// </summary>
    public void ReleaseStreams()
    {
        lock (_lock)
        {
            _released = true;
            // Each field is nulled before its object is disposed, so a later reader finds null
            // rather than a disposed object.
            var session = Interlocked.Exchange(ref _session, null);
            session?.StopRunning();
            session?.Dispose();
            Interlocked.Exchange(ref _input, null)?.Dispose();
            Interlocked.Exchange(ref _output, null)?.Dispose();
            var encoder = Interlocked.Exchange(ref _encoder, null);
            if (encoder != null)
            {
                // Unhooking before Dispose keeps frames emitted during disposal from being sent.
                encoder.FrameEncoded -= OnFrameEncoded;
                encoder.Dispose();
            }
            Interlocked.Exchange(ref _pending, null)?.Dispose();
        }
    }

    public override void DidOutputSampleBuffer(AVCaptureOutput captureOutput, CMSampleBuffer sampleBuffer, AVCaptureConnection connection)
    {
        // Runs on the capture queue; while streams are down or after Dispose the buffer is freed
        // at once.
        if (_released || _disposed)
        {
            sampleBuffer.Dispose();
            return;
        }

        // Only the newest picture waits for the encoder.
        Interlocked.Exchange(ref _pending, sampleBuffer)?.Dispose();
    }

    protected override void Dispose(bool disposing)
    {
        // Set first so capture callbacks still in flight drop their buffers during teardown.
        _disposed = true;
        DisplaySettingsWatcher.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        DynamicSettings.Default.MonitorStartIndexChanged -= OnMonitorStartIndexChanged;
        DynamicSettings.Default.CursorVisibleChanged -= OnCursorVisibleChanged;
        ReleaseStreams();
        _captureQueue.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// The active displays, virtual ones included, as DynamicSettings.Monitors.
    /// </summary>
    private static unsafe void RefreshMonitors()
    {
        var ids = stackalloc int[CoreGraphics.MaxDisplays];
        CoreGraphics.CGGetActiveDisplayList(CoreGraphics.MaxDisplays, ids, out var count);
        var monitors = new List<MonitorInfo>(count);
        for (var i = 0; i < count; i++)
        {
            // Displays whose mode cannot be copied are skipped; CFRelease balances the copy.
            var mode = CoreGraphics.CGDisplayCopyDisplayMode(ids[i]);
            if (mode == IntPtr.Zero)
            {
                continue;
            }

            monitors.Add(new MonitorInfo(ids[i], new Size2(CoreGraphics.CGDisplayModeGetWidth(mode), CoreGraphics.CGDisplayModeGetHeight(mode))));
            CoreFoundation.CFRelease(mode);
        }

        DynamicSettings.Default.Monitors = monitors.ToArray();
    }

    private void CreateStreams()
    {
        lock (_lock)
        {
            var monitors = DynamicSettings.Default.Monitors;
            // An empty list is refreshed once; if still empty the method returns with the released
            // flag still set, so every Update retries.
            if (monitors.Length == 0)
            {
                RefreshMonitors();
                monitors = DynamicSettings.Default.Monitors;
                if (monitors.Length == 0)
                {
                    return;
                }
            }

            // An index past the list picks the last monitor, e.g. index 3 with two monitors
            // streams monitors[1].
            var monitor = monitors[Math.Min(DynamicSettings.Default.MonitorStartIndex, monitors.Length - 1)];
            _frameSize = monitor.Size.Fit(MaxFrameSize);
            // Clearing the low bit rounds each side down to even, e.g. 1365 becomes 1364.
            _frameSize = new Size2(_frameSize.Width & ~1, _frameSize.Height & ~1);
            // Pixels per second computed in long, then scaled by DesktopBitrateLimit, e.g. 1920 x
            // 1080 x 60 = 124,416,000 before the limit.
            _targetBitrate = (int)(_frameSize.Width * (long)_frameSize.Height * Framerate * SharedUserSettings.Default.DesktopBitrateLimit);

            _encoder = CreateEncoder(_frameSize, Framerate, _targetBitrate, out _isHEVC);
            _encoder.FrameEncoded += OnFrameEncoded;

            _input = new AVCaptureScreenInput(monitor.DisplayID)
            {
                MinFrameDuration = new CMTime(1, Framerate),
                CapturesCursor = DynamicSettings.Default.CursorVisible,
                ScaleFactor = (float)_frameSize.Width / monitor.Size.Width,
            };
            // The output drops late pictures and the pending slot keeps only the newest, so
            // latency does not build up.
            _output = new AVCaptureVideoDataOutput { AlwaysDiscardsLateVideoFrames = true };
            _output.SetSampleBufferDelegate(this, _captureQueue);
            _session = new AVCaptureSession();
            _session.AddInput(_input);
            _session.AddOutput(_output);
            // Cleared before StartRunning so the first delivered buffers are kept.
            _released = false;
            _session.StartRunning();
            Logger.Info($"Streaming display {monitor.DisplayID} at {_frameSize.Width}x{_frameSize.Height} with {StreamerSettings.Default.CodecName}");
        }
    }

    /// <summary>
    /// The Apple codecs go to VideoToolbox; a codec this Mac cannot encode falls back to x264. The
    /// name of the one used becomes StreamerSettings.CodecName.
    /// </summary>
    internal static VideoEncoder CreateEncoder(Size2 frameSize, int framerate, int bitrate, out bool isHEVC)
    {
        var codec = StreamerSettings.Default.PreferredCodec;
        if (codec == MacCodec.Automatic)
        {
            codec = MacCodec.AppleH264;
        }

        if (codec != MacCodec.x264)
        {
            // A VideoToolbox encoder that throws on creation falls through to x264 below, and
            // CodecName then names x264.
            try
            {
                var encoder = new VTEncoder(frameSize, framerate, codec, bitrate);
                isHEVC = codec.ToCMVideoCodecType() == CMVideoCodecType.HEVC;
                StreamerSettings.Default.CodecName = codec.GetDisplayName();
                return encoder;
            }
            catch (Exception e)
            {
                Logger.Warn(e, $"{codec.GetDisplayName()} is not available, using x264");
            }
        }

        isHEVC = false;
        StreamerSettings.Default.CodecName = MacCodec.x264.GetDisplayName();
        return new X264Encoder(frameSize, bitrate);
    }

    private void OnFrameEncoded(long timestampUs, int frameIndex, IntPtr data, int dataSize)
    {
        var metadata = new FrameMetadata(timestampUs, frameIndex, StreamingSource.Desktop)
        {
            EncodeTime = (float)Stopwatch.GetElapsedTime(_encodeStart).TotalSeconds,
            RenderResolution = _frameSize,
        };

        _sendClock.Restart();
        // The bitrate adapts only after successful sends; a failed send leaves it unchanged.
        if (SendFrame(metadata, data, dataSize, _isHEVC))
        {
            AdjustBitrate(_sendClock.Elapsed);
        }
    }

    /// <summary>
    /// Sends an encoded access unit on the data channel behind its header, marked when it starts a
    /// sequence; false when the channel failed.
    /// </summary>
    internal static unsafe bool SendFrame(FrameMetadata metadata, IntPtr data, int dataSize, bool isHEVC)
    {
        var frame = new ReadOnlySpan<byte>((void*)data, dataSize);
        // Set before writing so the header sent with the frame carries the flag.
        metadata.IsSyncFrame = IsSyncFrame(frame, isHEVC);
        try
        {
            ConnectionManager.DataClient.WriteFrame(metadata, frame);
            return true;
        }
        catch (Exception e)
        {
            Logger.Debug(e, "Sending a frame failed");
            return false;
        }
    }

    /// <summary>
    /// With AutoAdjustBitrate, a frame that takes longer than a frame's time to send lowers the
    /// bitrate by a tenth (to a quarter of the target at most), and quick sends raise it back.
    /// </summary>
    private void AdjustBitrate(TimeSpan sendTime)
    {
        var encoder = _encoder;
        if (encoder == null || !StreamerSettings.Default.AutoAdjustBitrate)
        {
            return;
        }

        // At 60 fps a frame's time is about 16.7 ms; sends under half of it, about 8.3 ms, count
        // as quick.
        var frameTime = TimeSpan.FromSeconds(1.0 / Framerate);
        if (sendTime > frameTime)
        {
            // E.g. with target and current both 10,000,000, a slow send gives 9,000,000; repeated
            // slow sends stop at 2,500,000.
            encoder.Bitrate = Math.Max(_targetBitrate / 4, encoder.Bitrate * 9 / 10);
        }
        else if (sendTime < frameTime / 2 && encoder.Bitrate < _targetBitrate)
        {
            // A quick send from 9,000,000 gives 9,450,001; the +1 lets small rates still rise (19
            // becomes 20), and the target is never exceeded.
            encoder.Bitrate = Math.Min(_targetBitrate, encoder.Bitrate * 21 / 20 + 1);
        }
    }

    /// <summary>
    /// Whether an Annex B access unit starts a sequence: an IDR slice or parameter sets (H.264), an
    /// IRAP picture or parameter sets (HEVC).
    /// </summary>
    internal static bool IsSyncFrame(ReadOnlySpan<byte> data, bool isHEVC)
    {
        // Looks for the start code 00 00 01, which also matches the end of a four-byte one; i + 3
        // must be inside so the header byte exists.
        for (var i = 0; i + 3 < data.Length; i++)
        {
            if (data[i] != 0 || data[i + 1] != 0 || data[i + 2] != 1)
            {
                continue;
            }

            var header = data[i + 3];
            // H.264 keeps the unit type in the low 5 bits, HEVC in bits 1 to 6 of the first header
            // byte, e.g. H.264 0x65 gives 5 and HEVC 0x40 gives 32.
            if (isHEVC ? ((header >> 1) & 0x3f) is >= 16 and <= 23 or 32 or 33 or 34 : (header & 0x1f) is 5 or 7 or 8)
            {
                return true;
            }
        }

        return false;
    }

    private void OnDisplaySettingsChanged(object? sender, EventArgs e)
    {
        StreamerManager.InvokeAsync(() =>
        {
            // The list is refreshed before the release so the rebuild picks from the new displays.
            RefreshMonitors();
            ReleaseStreams();
        });
    }

    private void OnMonitorStartIndexChanged(object? sender, EventArgs e)
    {
        StreamerManager.InvokeAsync(ReleaseStreams);
    }

    private void OnCursorVisibleChanged(object? sender, EventArgs e)
    {
        // Applied to the running input without a rebuild; with no input, CreateStreams reads the
        // setting when it builds one.
        var input = _input;
        if (input != null)
        {
            input.CapturesCursor = DynamicSettings.Default.CursorVisible;
        }
    }
}
