/*
 * Playback state (reader, output, encoder, next sample, playing path) is changed under one lock by
 * Update, the message handlers and Dispose. StopPlaying does not lock and expects its caller to
 * hold it. Play opens a file from a start offset. Each Update then reads one sample and holds it
 * until the clock since Play plus that offset reaches its timestamp, then encodes it. The end of
 * the track stops playback with a VideoStopped message. A flag lets only one download run at a
 * time and keeps pasteboard changes from overwriting its state.
 */
using System.Diagnostics;
using System.Text.Json;
using AppKit;
using AVFoundation;
using CoreMedia;
using CyveRel.Core;
using CyveRel.Interfaces;
using CyveRel.Mobile;
using CyveRel.Net;
using NLog;
using Xenko.Core.Mathematics;

namespace CyveRel.Streamer;

/// <summary>
/// The video library and player: answers the headset's video messages (the files and folders under
/// the videos root with their thumbnails, play, seek, stop, downloads by URL), decodes the playing
/// video and sends its frames through the same encoder and FrameMetadata path as the desktop, with
/// Source Video. A URL on the pasteboard offers Paste URL; a download lands in the videos root.
/// Wire formats: Videos, VideoAdded and RequestVideoThumbnails carry JSON (FileID arrays, paths);
/// RequestVideos, PlayVideo, DownloadVideo and each VideoThumbnail's path are strings; SeekVideo a
/// double in seconds.
/// </summary>
public sealed class VideoStreamer : IDisposable
{
    private static readonly Logger Logger = LogManager.GetLogger("VideoStreamer");
    private static readonly Size2 MaxFrameSize = new(4096, 2304);
    /// <summary>
    /// Matched against a file's extension ignoring case, so "CLIP.MOV" is listed.
    /// </summary>
    private static readonly string[] VideoExtensions = { ".mp4", ".m4v", ".mov", ".mkv", ".webm", ".avi" };

    private readonly object _lock = new();
    private readonly Stopwatch _clock = new();
    private AVAssetReader? _reader;
    private AVAssetReaderTrackOutput? _output;
    private VideoEncoder? _encoder;
    private CMSampleBuffer? _next;
    private string? _playing;
    private Size2 _frameSize;
    private bool _isHEVC;
    /// <summary>
    /// Microsecond offset where playback starts; a sample is due once this plus the clock reaches
    /// its timestamp.
    /// </summary>
    private long _startUs;
    /// <summary>
    /// Zero right after Play, so the first Update never counts a gap.
    /// </summary>
    private long _lastUpdate;
    private int _frameIndex;
    private bool _downloading;

    public VideoStreamer()
    {
        ConnectionManager.MessagingClient.Message += OnMessage;
        PasteboardWatcher.PasteboardChanged += OnPasteboardChanged;
        PasteboardWatcher.Initialize();
    }

    public void Update()
    {
        lock (_lock)
        {
            // Nothing is playing, so the thread sleeps 1 ms instead of spinning.
            if (_output == null || _encoder == null)
            {
                Thread.Sleep(1);
                return;
            }

            // Time without updates (a pause) does not count as played.
            var now = Stopwatch.GetTimestamp();
            // Only a gap over 250 ms between two Updates is treated as a pause; ordinary
            // scheduling delays are ignored.
            if (_lastUpdate != 0 && Stopwatch.GetElapsedTime(_lastUpdate, now) > TimeSpan.FromMilliseconds(250))
            {
                _startUs += (long)Stopwatch.GetElapsedTime(_lastUpdate, now).TotalMicroseconds;
            }
            _lastUpdate = now;

            // A sample read earlier but not yet due is kept and checked again, so none is skipped.
            _next ??= _output.CopyNextSampleBuffer();
            if (_next == null)
            {
                // No more samples means the end of the track: playback stops and the headset gets
                // VideoStopped.
                StopPlaying(true);
                return;
            }

            // E.g. after a seek to 30 s, _startUs is 30,000,000, and a sample whose Value is
            // 30,500,000 waits until the clock's Value passes 500,000.
            if (_next.PresentationTimeStamp.Value > _startUs + _clock.ElapsedCMTime().Value)
            {
                Thread.Sleep(1);
                return;
            }

            var sample = _next;
            _next = null;
            _encoder.Encode(sample.PresentationTimeStamp.Value, ++_frameIndex, sample);
        }
    }

    /// <summary>
    /// Downloads the URL on the pasteboard into the videos root.
    /// </summary>
    public void PasteUrl()
    {
        var url = NSPasteboard.GeneralPasteboard.GetStringForType(NSPasteboard.NSPasteboardTypeString);
        if (IsUrl(url))
        {
            // Text without an http or https URL does nothing; a URL is trimmed before downloading.
            DownloadAsync(url!.Trim()).Forget();
        }
    }

    public void Dispose()
    {
        ConnectionManager.MessagingClient.Message -= OnMessage;
        PasteboardWatcher.PasteboardChanged -= OnPasteboardChanged;
        PasteboardWatcher.Shutdown();
        // Any running download is cancelled, and playback stops without a VideoStopped message.
        YouTubeHelper.CancelDownload();
        lock (_lock)
        {
            StopPlaying(false);
        }
    }

    private static bool IsUrl(string? text)
    {
        // Null or empty text fails TryCreate; only absolute http and https addresses pass, so an
        // ftp address or a bare host name does not.
        return Uri.TryCreate(text?.Trim(), UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    /// <summary>
    /// The videos and folders (links included) in a folder of the library; paths outside the videos
    /// root give nothing.
    /// </summary>
    internal static FileID[] ListVideos(string? folder)
    {
        var root = DynamicSettings.Default.VideosRootPath;
        if (root == null)
        {
            return Array.Empty<FileID>();
        }

        // An empty folder means the root; anything else is made absolute before the check.
        folder = string.IsNullOrEmpty(folder) ? root : Path.GetFullPath(folder);
        // The root's trailing separator is trimmed so the root itself also passes the prefix
        // check.
        if (!folder.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.Ordinal) || !Directory.Exists(folder))
        {
            return Array.Empty<FileID>();
        }

        var folders = new DirectoryInfo(folder).EnumerateDirectories()
            .Select(d => new FileID(d.FullName, 0, d.LastWriteTimeUtc, FileIDOptions.Folder));
        var files = new DirectoryInfo(folder).EnumerateFiles()
            .Where(f => VideoExtensions.Contains(f.Extension, StringComparer.OrdinalIgnoreCase))
            .Select(f => new FileID(f.FullName, f.Length, f.LastWriteTimeUtc, FileIDOptions.None));
        // Folders come first (false sorts before true), then everything by path, ignoring case.
        return folders.Concat(files).OrderBy(f => !f.IsFolder).ThenBy(f => f.Path, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private void OnMessage(object? sender, NetMessage message)
    {
        try
        {
            switch (message.MessageType)
            {
                case MessageType.RequestVideos:
                    Send(MessageType.Videos, JsonSerializer.Serialize(ListVideos(message.Reader.ReadString()), JsonOptions));
                    break;
                case MessageType.RequestVideoThumbnails:
                    var paths = JsonSerializer.Deserialize<string[]>(message.TextReader.ReadToEnd()) ?? Array.Empty<string>();
                    // Thumbnails are made on the thread pool so ffmpeg runs do not hold up message
                    // handling.
                    Task.Run(() => SendThumbnails(paths)).Forget();
                    break;
                case MessageType.PlayVideo:
                    Play(message.Reader.ReadString(), 0);
                    break;
                case MessageType.SeekVideo:
                    var position = message.Reader.ReadDouble();
                    var playing = _playing;
                    if (playing != null)
                    {
                        // Seeking reopens the current file at the new position; with nothing
                        // playing the request is ignored.
                        Play(playing, position);
                    }
                    break;
                case MessageType.StopVideo:
                    lock (_lock)
                    {
                        StopPlaying(true);
                    }
                    break;
                case MessageType.DownloadVideo:
                    DownloadAsync(message.Reader.ReadString()).Forget();
                    break;
                case MessageType.PasteUrl:
                    NSApplication.SharedApplication.BeginInvokeOnMainThread(PasteUrl);
                    break;
                case MessageType.CancelDownloadVideo:
                case MessageType.CancelPasteUrl:
                    YouTubeHelper.CancelDownload();
                    break;
            }
        }
        catch (Exception e) when (e is IOException or JsonException or EndOfStreamException)
        {
            // Only read and parse failures are logged here; any other exception leaves the
            // handler.
            Logger.Warn(e, $"Bad {message.MessageType} message");
        }
    }

    /// <summary>
    /// Public fields are serialized as well as properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { IncludeFields = true };

    private static void Send(MessageType type, string json)
    {
        var message = NetMessage.CreateOutgoing(type);
        message.TextWriter.Write(json);
        // Flushed so the buffered text is in the message before it is sent.
        message.TextWriter.Flush();
        message.SendTo(ConnectionManager.MessagingClient);
    }

    /// <summary>
    /// One VideoThumbnail per video: its path, then a small JPEG of a frame a tenth of the way in
    /// (none when the file cannot be read), made by the ffmpeg that ships with the app.
    /// </summary>
    private static void SendThumbnails(string[] paths)
    {
        foreach (var path in paths)
        {
            var jpeg = Array.Empty<byte>();
            var asset = new AVUrlAsset(NSUrl.FromFilename(path));
            if (asset.Readable)
            {
                // A tenth of the duration in invariant culture, so 125 s gives "12.5" with a dot
                // whatever the locale.
                var at = (asset.Duration.Seconds / 10).ToString(System.Globalization.CultureInfo.InvariantCulture);
                // The ffmpeg next to the executable is used when present; otherwise the bare name
                // "ffmpeg" is passed to Process.Start.
                var ffmpeg = Path.Combine(AssemblyHelper.ExecutableDirectory, "ffmpeg");
                // scale=256:-2 gives a width of 256 and an even, proportional height; the JPEG
                // goes to standard output.
                var start = new ProcessStartInfo(File.Exists(ffmpeg) ? ffmpeg : "ffmpeg", $"-v error -ss {at} -i \"{path}\" -frames:v 1 -vf scale=256:-2 -f mjpeg -") { RedirectStandardOutput = true };
                using var process = Process.Start(start)!;
                using var bytes = new MemoryStream();
                // Output is read to the end before waiting, so a full pipe cannot stall ffmpeg.
                process.StandardOutput.BaseStream.CopyTo(bytes);
                process.WaitForExit();
                jpeg = bytes.ToArray();
            }

            var message = NetMessage.CreateOutgoing(MessageType.VideoThumbnail);
            message.Writer.Write(path);
            // A length of 0 tells the headset there is no thumbnail.
            message.Writer.Write(jpeg.Length);
            message.Writer.Write(jpeg);
            message.SendTo(ConnectionManager.MessagingClient);
        }
    }

    private void Play(string path, double seconds)
    {
        lock (_lock)
        {
            // The current playback ends without notice, since the new video replaces it.
            StopPlaying(false);
            var asset = new AVUrlAsset(NSUrl.FromFilename(path));
            var reader = AVAssetReader.FromAsset(asset, out var error);
            if (reader == null)
            {
                Logger.Warn($"Cannot play {path}: {error}");
                // A file that cannot be opened is reported as stopped at once, its path sent as a
                // JSON string.
                Send(MessageType.VideoStopped, JsonSerializer.Serialize(path));
                return;
            }

            var track = asset.VideoTracks[0];
            var size = new Size2((int)track.NaturalSize.Width, (int)track.NaturalSize.Height).Fit(MaxFrameSize);
            _frameSize = new Size2(size.Width & ~1, size.Height & ~1);
            _output = new AVAssetReaderTrackOutput(track, null);
            reader.AddOutput(_output);
            // E.g. a seek to 12.5 s gives 12,500,000, and the reader starts there on a microsecond
            // timescale.
            _startUs = (long)(seconds * 1_000_000);
            reader.TimeRange = new CMTimeRange { Start = new CMTime(_startUs, 1_000_000), Duration = asset.Duration };
            reader.StartReading();
            _reader = reader;
            _playing = path;

            // Uses the track's nominal rate, at least 1; the encoder gets that rate rounded, so
            // 29.97 becomes 30.
            var bitrate = (int)(_frameSize.Width * (long)_frameSize.Height * Math.Max(1, track.NominalFrameRate) * SharedUserSettings.Default.DesktopBitrateLimit);
            _encoder = DesktopStreamer.CreateEncoder(_frameSize, (int)Math.Round(track.NominalFrameRate), bitrate, out _isHEVC);
            _encoder.FrameEncoded += OnFrameEncoded;
            _lastUpdate = 0;
            _clock.Restart();
        }
    }

    private void StopPlaying(bool notify)
    {
        // Taken before clearing so the notice names the file that stopped.
        var playing = _playing;
        _playing = null;
        Interlocked.Exchange(ref _next, null)?.Dispose();
        Interlocked.Exchange(ref _reader, null)?.Dispose();
        _output = null;
        var encoder = Interlocked.Exchange(ref _encoder, null);
        if (encoder != null)
        {
            encoder.FrameEncoded -= OnFrameEncoded;
            encoder.Dispose();
        }
        _clock.Reset();

        // Only playback that was running is reported; Play and Dispose pass false.
        if (notify && playing != null)
        {
            Send(MessageType.VideoStopped, JsonSerializer.Serialize(playing));
        }
    }

    private void OnFrameEncoded(long timestampUs, int frameIndex, IntPtr data, int dataSize)
    {
        // Video frames carry no encode time, do not adjust the bitrate, and ignore a failed send.
        DesktopStreamer.SendFrame(new FrameMetadata(timestampUs, frameIndex, StreamingSource.Video) { RenderResolution = _frameSize }, data, dataSize, _isHEVC);
    }

    private void OnPasteboardChanged(object? sender, EventArgs e)
    {
        // During a download the state shows its progress and is left alone.
        if (_downloading)
        {
            return;
        }

        var url = NSPasteboard.GeneralPasteboard.GetStringForType(NSPasteboard.NSPasteboardTypeString);
        SharedStreamerSettings.Default.DownloadState = IsUrl(url) ? DownloadState.CanPaste : DownloadState.None;
    }

    /// <summary>
    /// Downloads into the videos root with yt-dlp: "Retrieving video information..." until the first
    /// progress, then "Downloading..." with the percentage; the video then joins the library.
    /// </summary>
    private async Task DownloadAsync(string url)
    {
        var settings = SharedStreamerSettings.Default;
        var root = DynamicSettings.Default.VideosRootPath;
        // A second request while one runs, or with no videos root, is ignored.
        if (_downloading || root == null)
        {
            return;
        }

        _downloading = true;
        settings.DownloadProgress = 0;
        settings.DownloadState = DownloadState.RetrievingInfo;
        // The first progress report switches the state from RetrievingInfo to Downloading.
        var progress = new Progress<float>(percent =>
        {
            settings.DownloadState = DownloadState.Downloading;
            settings.DownloadProgress = percent;
        });

        try
        {
            var result = await YouTubeHelper.DownloadVideoAsync(url, root, progress).ConfigureAwait(false);
            // A relative file name is taken as inside the videos root.
            var path = Path.IsPathRooted(result.FileName) ? result.FileName : Path.Combine(root, result.FileName);
            // Folders are refreshed before the headset is told; VideoAdded goes out only if the
            // file exists and the headset is connected.
            await DynamicSettings.Default.RefreshVideoFoldersAsync().ConfigureAwait(false);
            if (File.Exists(path) && ConnectionManager.MessagingClient.Connected)
            {
                var file = new FileInfo(path);
                Send(MessageType.VideoAdded, JsonSerializer.Serialize(new FileID(file.FullName, file.Length, file.LastWriteTimeUtc, FileIDOptions.None), JsonOptions));
            }
        }
        catch (TaskCanceledException)
        {
        }
        catch (Exception e)
        {
            // A cancelled download ends quietly; any other failure is logged and shown in a
            // warning alert on the main thread.
            Logger.Warn(e, "Download failed");
            NSApplication.SharedApplication.BeginInvokeOnMainThread(() =>
            {
                using var alert = new NSAlert { AlertStyle = NSAlertStyle.Warning, MessageText = e.Message };
                alert.RunModal();
            });
        }
        finally
        {
            // Whatever the outcome, flag and progress reset and the pasteboard is checked again,
            // restoring CanPaste or None.
            _downloading = false;
            settings.DownloadProgress = 0;
            OnPasteboardChanged(null, EventArgs.Empty);
        }
    }
}
