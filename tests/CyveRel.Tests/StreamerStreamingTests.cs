/*
 * Runs a live streamer end to end through a connected headset client. Each test connects through
 * the shared StreamerFixture and drives the streamer with NetMessages or settings changes. It then
 * checks frames, audio samples, captured console output or files. The "Streamer" collection makes
 * the tests run one at a time against the same process and its singleton settings. That is why
 * each test puts back, in a finally block, the streaming source or codec it changed. The download
 * tests also run their own loopback HTTP listener and a Servers instance.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using AppKit;
using MacOSStandIn;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using CyveRel.Core;
using CyveRel.Interfaces;
using CyveRel.Mobile;
using CyveRel.Net;
using CyveRel.Streamer;
using Newtonsoft.Json.Linq;
using Stride.Core.Mathematics;

namespace CyveRel.Tests;

/// <summary>
/// A streaming session's content: video, codecs, sound, the headset's input, monitors and the
/// video library, with the headset stand-in as the peer.
/// </summary>
[Collection("Streamer")]
public class StreamerStreamingTests
{
    /// <summary>
    /// Shared across every class in the "Streamer" collection, so its captured Output builds up
    /// over all the tests that ran before.
    /// </summary>
    private readonly StreamerFixture _streamer;

    public StreamerStreamingTests(StreamerFixture streamer) => _streamer = streamer;

    /// <summary>
    /// Reads frames until one passes the predicate. The limit is a count of 600 frames, not a time,
    /// and running out throws TimeoutException. The 1 MiB buffer (1 &lt;&lt; 20 = 1,048,576 bytes)
    /// is passed by ref, so ReadFrame may swap in another array.
    /// </summary>
    private static FrameMetadata NextFrame(Headset.Headset headset, Func<FrameMetadata, bool> wanted)
    {
        var data = new byte[1 << 20];
        for (var i = 0; i < 600; i++)
        {
            var frame = headset.Data.ReadFrame(ref data);
            if (wanted(frame))
                return frame;
        }
        throw new TimeoutException("No such frame");
    }

    /// <summary>
    /// Builds a message of the given type and lets the caller write its payload. It flushes the
    /// TextWriter before SendTo, so JSON written through it is part of what gets sent.
    /// </summary>
    private static void Send(Headset.Headset headset, MessageType type, Action<NetMessage> write = null)
    {
        var message = NetMessage.CreateOutgoing(type);
        write?.Invoke(message);
        message.TextWriter.Flush();
        message.SendTo(headset.Messaging);
    }

    /// <summary>
    /// Each codec change is checked through the streamer's reported CodecName. A sync frame after
    /// the change shows the stream was rebuilt and is running again.
    /// </summary>
    [Fact]
    public async Task CodecChangesRebuildTheStreamAndAMissingCodecFallsBackToX264()
    {
        var headset = await _streamer.ConnectAsync();
        try
        {
            // The first sync frame shows a stream is already running before any codec is changed.
            NextFrame(headset, f => f.IsSyncFrame);
            StreamerSettings.Default.PreferredCodec = MacCodec.x264;
            await StreamerFixture.WaitForAsync(() => StreamerSettings.Default.CodecName == "x264 (Software)");
            NextFrame(headset, f => f.IsSyncFrame);

            StreamerSettings.Default.PreferredCodec = MacCodec.AppleH264;
            await StreamerFixture.WaitForAsync(() => StreamerSettings.Default.CodecName == "Apple H.264");
            StreamerSettings.Default.PreferredCodec = MacCodec.AppleHEVC;
            // AppleHEVC is requested, but the name awaited is x264's: this is the fallback the
            // test name describes.
            await StreamerFixture.WaitForAsync(() => StreamerSettings.Default.CodecName == "x264 (Software)");
            Assert.Equal(StreamingSource.Desktop, NextFrame(headset, f => f.IsSyncFrame).Source);
        }
        finally
        {
            // Put back to Automatic so later tests don't inherit the forced codec.
            StreamerSettings.Default.PreferredCodec = MacCodec.Automatic;
            await StreamerFixture.DisconnectAsync(headset);
        }
    }

    [Fact]
    public async Task SoundGoesToTheHeadsetAndTheMicrophoneIsPlayed()
    {
        // Set before connecting, so the session starts with audio enabled.
        StreamerSettings.Default.StreamAudio = true;
        var headset = await _streamer.ConnectAsync();
        try
        {
            // Sound follows the headset's first input frame.
            headset.Data.WriteFrameData(new FrameData());
            // The JSON carries the enum's integer value, matching how StreamingSource is written
            // here.
            Send(headset, MessageType.StreamerSettingsPropertyChanged, m => m.TextWriter.Write($"{{\"StreamingSource\":{(int)StreamingSource.VR}}}"));
            Send(headset, MessageType.UserSettingsPropertyChanged, m => m.TextWriter.Write("{\"MicPassthrough\":true}"));
            // ReadSample blocks, so it runs on the thread pool, and WaitAsync bounds it to 10
            // seconds. If no bytes arrive, the result is null and the next line fails.
            var sample = await Task.Run(() => headset.Audio.ReadSample(out var bytes) > 0 ? bytes : null).WaitAsync(TimeSpan.FromSeconds(10));
            // A non-zero 16-bit value at byte offset 200 shows the streamed sound is not silence.
            Assert.NotEqual(0, BitConverter.ToInt16(sample, 200));

            // 1920 bytes of the constant 7, sent 25 times 20 ms apart, gives about half a second
            // of microphone input.
            var tone = new byte[1920];
            tone.AsSpan().Fill(7);
            for (var i = 0; i < 25; i++)
            {
                // fixed pins the array so the raw pointer stays valid for the length of the
                // WriteSample call.
                unsafe
                {
                    fixed (byte* pointer = tone)
                        headset.Audio.WriteSample((IntPtr)pointer, tone.Length);
                }
                await Task.Delay(20);
            }
        }
        finally
        {
            await StreamerFixture.DisconnectAsync(headset);
            SharedStreamerSettings.Default.StreamingSource = StreamingSource.Desktop;
        }
        // Checked after disconnecting: an output line starting with "[audio] CyveRelMic_UID:" that
        // does not report 0 bytes shows the microphone samples were played.
        await StreamerFixture.WaitForAsync(() => _streamer.Output.ToString().Split('\n').Any(l => l.StartsWith("[audio] CyveRelMic_UID:") && !l.Contains(": 0 bytes")));
    }

    /// <summary>
    /// Starts from a single monitor. AddMonitor makes two, one of them 2560x1440, and enables
    /// switching. SwitchMonitor moves MonitorStartIndex to 1. RemoveMonitor goes back to one
    /// monitor with switching off.
    /// </summary>
    [Fact]
    public async Task MonitorsAreAddedSwitchedAndRemovedByTheHeadset()
    {
        var headset = await _streamer.ConnectAsync();
        try
        {
            Send(headset, MessageType.AddMonitor);
            await StreamerFixture.WaitForAsync(() => DynamicSettings.Default.Monitors.Length == 2);
            Assert.True(SharedStreamerSettings.Default.CanSwitchMonitor);
            Assert.Contains(DynamicSettings.Default.Monitors, m => m.Size == new Size2(2560, 1440));
            Send(headset, MessageType.SwitchMonitor);
            await StreamerFixture.WaitForAsync(() => DynamicSettings.Default.MonitorStartIndex == 1);

            Send(headset, MessageType.RemoveMonitor);
            await StreamerFixture.WaitForAsync(() => DynamicSettings.Default.Monitors.Length == 1);
            Assert.False(SharedStreamerSettings.Default.CanSwitchMonitor);
        }
        finally
        {
            await StreamerFixture.DisconnectAsync(headset);
        }
    }

    [Fact]
    public async Task AScreenshotFromTheHeadsetIsWrittenIntoTheScreenshotsFolder()
    {
        // A fresh temporary folder, so any file found there can only come from this test.
        var folder = Directory.CreateTempSubdirectory("screenshots-").FullName;
        StreamerSettings.Default.ScreenshotsRootPath = folder;
        // The new root only counts after this refresh, so it must run before the headset connects.
        await DynamicSettings.Default.RefreshScreenshotsFolderAsync();
        var headset = await _streamer.ConnectAsync();

        // SendScreenshot returns a name relative to the screenshots folder.
        var path = Path.Combine(folder, headset.SendScreenshot());
        // Waits for more than 8 bytes, the length of the PNG signature, so the first bytes are on
        // disk before they are read.
        await StreamerFixture.WaitForAsync(() => new FileInfo(path) is { Exists: true, Length: > 8 });
        // The first four bytes of the PNG file signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(path).Take(4).ToArray());
        await StreamerFixture.DisconnectAsync(headset);
    }

    /// <summary>
    /// The library root holds an empty "Trips" folder and a 2-second 320x240 clip that ffmpeg
    /// generates from its built-in test pattern.
    /// </summary>
    [Fact]
    public async Task TheLibraryListsVideosAndPlaysOneToTheHeadset()
    {
        var root = Path.Combine(Path.GetTempPath(), $"videos-{Environment.ProcessId}");
        Directory.CreateDirectory(Path.Combine(root, "Trips"));
        var video = Path.Combine(root, "clip.mp4");
        using (var ffmpeg = Process.Start("ffmpeg", $"-v error -y -f lavfi -i testsrc=size=320x240:rate=30 -t 2 -pix_fmt yuv420p \"{video}\""))
            ffmpeg.WaitForExit();
        StreamerSettings.Default.VideosRootPath = root;
        await DynamicSettings.Default.RefreshVideoFoldersAsync();

        var headset = await _streamer.ConnectAsync();
        var answers = new System.Collections.Concurrent.BlockingCollection<(MessageType, string)>();
        // Every incoming message is queued as text. A VideoThumbnail is read as a string and an
        // Int32 joined by '|', and every other type as its whole text.
        headset.Messaging.Message += (sender, message) => answers.Add((message.MessageType, message.MessageType == MessageType.VideoThumbnail ? message.Reader.ReadString() + "|" + message.Reader.ReadInt32() : message.TextReader.ReadToEnd()));
        (MessageType Type, string Text) Answer(MessageType type) => answers.GetConsumingEnumerable().First(a => a.Item1 == type);
        try
        {
            // An empty path asks for the root's listing.
            Send(headset, MessageType.RequestVideos, m => m.Writer.Write(string.Empty));
            var files = JsonSerializer.Deserialize<FileID[]>(Answer(MessageType.Videos).Text, new JsonSerializerOptions { IncludeFields = true });
            // The folder is listed before the file.
            Assert.Equal(new[] { "Trips", "clip.mp4" }, files.Select(f => Path.GetFileName(f.Path)));
            Assert.True(files[0].IsFolder);

            Send(headset, MessageType.RequestVideoThumbnails, m => m.TextWriter.Write(JsonSerializer.Serialize(new[] { video })));
            // The Int32 that follows the path in the thumbnail reply must be above 100.
            Assert.True(int.Parse(Answer(MessageType.VideoThumbnail).Text.Split('|')[1]) > 100);

            Send(headset, MessageType.StreamerSettingsPropertyChanged, m => m.TextWriter.Write($"{{\"StreamingSource\":{(int)StreamingSource.Video}}}"));
            Send(headset, MessageType.PlayVideo, m => m.Writer.Write(video));
            // The first sync frame from the video source has the clip's 320x240 size.
            Assert.Equal(new Size2(320, 240), NextFrame(headset, f => f.Source == StreamingSource.Video && f.IsSyncFrame).RenderResolution);
            Send(headset, MessageType.SeekVideo, m => m.Writer.Write(1.5));
            // Seeking to 1.5 seconds is confirmed by a video frame timestamped at or after
            // 1,500,000 µs.
            NextFrame(headset, f => f.Source == StreamingSource.Video && f.TimestampUs >= 1_500_000);
            Send(headset, MessageType.StopVideo);
            Assert.Contains("clip.mp4", Answer(MessageType.VideoStopped).Text);
        }
        finally
        {
            await StreamerFixture.DisconnectAsync(headset);
            SharedStreamerSettings.Default.StreamingSource = StreamingSource.Desktop;
        }
    }
}

/// <summary>
/// Paste URL: a loopback video URL on the pasteboard is offered, downloaded by yt-dlp into the videos
/// root with its states, and a URL yt-dlp cannot read ends with its message.
/// </summary>
[Collection("Streamer")]
public class StreamerDownloadTests
{
    private readonly StreamerFixture _streamer;

    public StreamerDownloadTests(StreamerFixture streamer) => _streamer = streamer;

    /// <summary>
    /// The served clip is generated at 160x120, 10 fps, for 1 second. It is written outside the
    /// videos root, so any clip.mp4 that appears in the root must have come from the download.
    /// </summary>
    [Fact]
    public async Task APastedUrlIsDownloadedIntoTheVideosRoot()
    {
        var root = Path.Combine(Path.GetTempPath(), $"downloads-{Environment.ProcessId}");
        Directory.CreateDirectory(root);
        StreamerSettings.Default.VideosRootPath = root;
        await DynamicSettings.Default.RefreshVideoFoldersAsync();
        var video = Path.Combine(Path.GetTempPath(), $"served-{Environment.ProcessId}.mp4");
        using (var ffmpeg = Process.Start("ffmpeg", $"-v error -y -f lavfi -i testsrc=size=160x120:rate=10 -t 1 -pix_fmt yuv420p \"{video}\""))
            ffmpeg.WaitForExit();

        // The listener answers 200 with the clip's bytes only for /clip.mp4 and 404 for any other
        // path. It keeps serving until Stop in the finally block.
        var port = NetTests.FreePort();
        using var files = new HttpListener();
        files.Prefixes.Add($"http://127.0.0.1:{port}/");
        files.Start();
        _ = Task.Run(async () =>
        {
            while (files.IsListening)
            {
                var context = await files.GetContextAsync();
                var found = context.Request.Url!.AbsolutePath == "/clip.mp4";
                context.Response.StatusCode = found ? 200 : 404;
                if (found)
                    await context.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(video));
                context.Response.Close();
            }
        });

        var states = new System.Collections.Concurrent.ConcurrentQueue<DownloadState>();
        // Records the state on every change, so brief states such as RetrievingInfo can still be
        // checked after they have passed.
        EventHandler record = (sender, e) => states.Enqueue(SharedStreamerSettings.Default.DownloadState);
        SharedStreamerSettings.Default.DownloadStateChanged += record;
        // Supplies "1" as the answer to the console prompt raised during the download.
        Console.SetIn(new StringReader("1\n"));
        // The Servers log is checked later for the "update yt-dlp" entry written during the
        // download.
        await using var servers = new Servers.Servers(StreamerFixture.Certificate, StreamerFixture.CertificateKey);
        await servers.StartAsync();
        try
        {
            NSApplication.SharedApplication.InvokeOnMainThread(() => ConsoleHost.Execute($"paste http://127.0.0.1:{port}/clip.mp4"));
            // The pasted URL has to make the state CanPaste before PasteUrl is invoked.
            await StreamerFixture.WaitForAsync(() => SharedStreamerSettings.Default.DownloadState == DownloadState.CanPaste);
            NSApplication.SharedApplication.InvokeOnMainThread(StreamerManager.VideoStreamer.PasteUrl);
            // The download is complete only when the file exists and the state has returned to
            // CanPaste. The extra argument raises the wait to 30.
            await StreamerFixture.WaitForAsync(() => File.Exists(Path.Combine(root, "clip.mp4")) && SharedStreamerSettings.Default.DownloadState == DownloadState.CanPaste, 30);
            Assert.Contains(DownloadState.RetrievingInfo, states);
            Assert.Contains(servers.Log, l => l.Contains("update yt-dlp"));

            // A URL the listener answers with 404. The failure is confirmed through the "404" text
            // that appears in the streamer's output.
            NSApplication.SharedApplication.InvokeOnMainThread(() => ConsoleHost.Execute($"paste http://127.0.0.1:{port}/missing.mp4"));
            await Task.Delay(1500);
            NSApplication.SharedApplication.InvokeOnMainThread(StreamerManager.VideoStreamer.PasteUrl);
            await StreamerFixture.WaitForAsync(() => _streamer.Output.ToString().Contains("404"), 30);
        }
        finally
        {
            // The handler is removed so later changes of the shared settings don't enqueue into
            // this test's queue.
            SharedStreamerSettings.Default.DownloadStateChanged -= record;
            files.Stop();
        }
    }

    [Fact]
    public void TheDownloadStateIsNeitherSavedNorRestored()
    {
        var settings = SharedStreamerSettings.Default;
        var file = Path.Combine(AssemblyHelper.UserAppDataPath, "SharedStreamerSettings.json");
        settings.DownloadState = DownloadState.CanPaste;
        settings.Save();
        var saved = JObject.Parse(File.ReadAllText(file));
        Assert.Null(saved["DownloadState"]);

        // A restart: the file that an earlier run wrote is read again.
        settings.DownloadState = DownloadState.None;
        saved["DownloadState"] = (int)DownloadState.CanPaste;
        File.WriteAllText(file, saved.ToString());
        settings.Reload();
        Assert.Equal(DownloadState.None, settings.DownloadState);
    }
}

/// <summary>
/// The headset's input as each helper posts it (the stand-in prints the CGEvents).
/// </summary>
[Collection("Streamer")]
public class StreamerInputTests
{
    private readonly StreamerFixture _streamer;

    public StreamerInputTests(StreamerFixture streamer) => _streamer = streamer;

    /// <summary>
    /// Returns only the output written during the action, by slicing the captured text from its
    /// length before the call.
    /// </summary>
    private string Posted(Action action)
    {
        var before = _streamer.Output.ToString().Length;
        action();
        return _streamer.Output.ToString()[before..];
    }

    [Fact]
    public void KeysArePostedOnceWithTheirModifiersAndLockState()
    {
        var state = new RawKeyboardState { IsActive = true };
        state[ScanCodes.LeftShift] = KeyStateFlags.Pressed | KeyStateFlags.Triggered;
        state[ScanCodes.A] = KeyStateFlags.Pressed | KeyStateFlags.Triggered;
        var posted = Posted(() => KeyboardHelper.UpdateState(ref state, LockStates.CapsLock));
        Assert.Contains("[event] KeyDown key 0 flags AlphaShift, Shift", posted);

        posted = Posted(() => KeyboardHelper.UpdateState(ref state, LockStates.CapsLock));
        Assert.DoesNotContain("KeyDown", posted);
        state = new RawKeyboardState { IsActive = true };
        KeyboardHelper.UpdateState(ref state, LockStates.None);
    }

    [Fact]
    public void MouseButtonsDragsAndScrollArePostedOnce()
    {
        var state = new RawMouseState { Active = true, MiddleButton = true };
        Assert.Contains("OtherMouseDown", Posted(() => MouseInputHelper.Update(ref state)));
        state = new RawMouseState { Active = true, MiddleButton = true, X = 5 };
        Assert.Contains("OtherMouseDragged", Posted(() => MouseInputHelper.Update(ref state)));
        Assert.Contains("button Center", _streamer.Output.ToString());
        state = new RawMouseState { Active = true, RightButton = true };
        var posted = Posted(() => MouseInputHelper.Update(ref state));
        Assert.Contains("OtherMouseUp", posted);
        Assert.Contains("RightMouseDown", posted);

        state = new RawMouseState { Active = false };
        Assert.Contains("RightMouseUp", Posted(() => MouseInputHelper.Update(ref state)));
        state = new RawMouseState { Active = false, ScrollY = 16 };
        posted = Posted(() => MouseInputHelper.Update(ref state));
        Assert.DoesNotContain("MouseUp", posted);
        Assert.Contains("[event] ScrollWheel 2", posted);
    }

    [Fact]
    public void PointerTouchesBecomeClicksAtTheirPlace()
    {
        var left = new RawPointerState();
        var right = new RawPointerState { Active = true, X = 100, Y = 50, LeftDown = true };
        var posted = Posted(() => TouchInputHelper.Update(ref left, ref right));
        Assert.Contains("LeftMouseDown at (100, 50)", posted);
        right = new RawPointerState { Active = true, X = 100, Y = 50 };
        Assert.Contains("LeftMouseUp at (100, 50)", Posted(() => TouchInputHelper.Update(ref left, ref right)));
        right = new RawPointerState();
        TouchInputHelper.Update(ref left, ref right);
    }
}
