/*
 * Runs the streaming session that begins when the client connects and ends when it disconnects.
 * The connection handler sets a running flag and starts an update thread. That thread creates the
 * dispatcher, audio capture, microphone and desktop streamer, then loops driving either the
 * desktop or the video streamer. It also starts a reader thread that fills the shared frame data
 * with input and latency from the data client. Both loops stop once the flag clears or a newer
 * update thread replaces theirs, and other threads queue work onto the update thread through the
 * Invoke helpers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Xenko.VR;
using CyveRel.Core;
using CyveRel.Mobile;
using CyveRel.Net;

namespace CyveRel.Streamer;

internal static class StreamerManager
{
    private const string InputInjectionMapName = "CyveRel.InputInjection";

    private static readonly string SessionFilePath = Path.Combine(AssemblyHelper.CommonAppDataPath, "Session.dat");
    private static readonly Logger Logger = LogManager.GetLogger("StreamerManager");
    private static readonly object _updateLock = new();
    /// <summary>
    /// Filled in place by the frame reader thread on each read, and read by the static properties
    /// from other threads.
    /// </summary>
    private static readonly FrameData _frameData = new();

    /// <summary>
    /// Created once in Initialize and disposed in Shutdown, so it outlives sessions, unlike the
    /// per-session fields released in ReleaseResources.
    /// </summary>
    private static VideoStreamer _videoStreamer;
    private static bool _isRunning;
    private static Thread _updateThread;
    private static DispatcherSlim _dispatcher;
    private static AudioCapture _audioCapture;
    private static Microphone _microphone;
    private static DesktopStreamer _desktopStreamer;

    public static DesktopStreamer DesktopStreamer => _desktopStreamer;
    public static VideoStreamer VideoStreamer => _videoStreamer;
    public static bool IsMouseActive => !_frameData.InputState.IsPointerActive;
    /// <summary>
    /// Becomes -1 once the reader thread exits, through its finally block.
    /// </summary>
    public static int LastFrameIndex => _frameData.FrameIndex;
    /// <summary>
    /// False when no session dispatcher exists, so callers then run work on their own thread.
    /// </summary>
    public static bool InvokeRequired => _dispatcher?.CheckAccess() == false;
    /// <summary>
    /// Set on each session's update thread, and left holding its last value after that session
    /// ends.
    /// </summary>
    public static TaskScheduler Scheduler { get; private set; }

    public static void Initialize()
    {
        ConnectionManager.Initialize();
        // The returned task is not awaited, so Initialize continues while the connection is made.
        ConnectionManager.ConnectToServerAsync().Forget();
        _videoStreamer = new VideoStreamer();
        DynamicSettings.Default.IsConnectedChanged += OnIsConnectedChanged;
        StreamerSettings.Default.PreferredCodecChanged += OnPreferredCodecChanged;
        SharedStreamerSettings.Default.StreamingSourceChanged += OnStreamingSourceChanged;
    }

    public static void Shutdown()
    {
        DynamicSettings.Default.IsConnectedChanged -= OnIsConnectedChanged;
        StreamerSettings.Default.PreferredCodecChanged -= OnPreferredCodecChanged;
        SharedStreamerSettings.Default.StreamingSourceChanged -= OnStreamingSourceChanged;

        ConnectionManager.Shutdown();
        // The handler is gone, so the session is ended here, and its loop finishes before the video
        // streamer it uses is disposed.
        _isRunning = false;
        _updateThread?.Join();
        AudioHelper.RestoreOutputDevice();
        AudioHelper.RestoreInputDevice();
        _videoStreamer.Dispose();
    }

    /// <summary>
    /// Runs the action synchronously on the update thread, directly when already there; with no
    /// dispatcher the action is not run at all.
    /// </summary>
    public static void Invoke(Action action)
    {
        var dispatcher = _dispatcher;
        if (dispatcher == null)
            return;

        if (dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            dispatcher.Invoke(action);
        }
    }

    /// <summary>
    /// Unlike the Action overload, runs the function on the calling thread when no dispatcher
    /// exists.
    /// </summary>
    public static TResult Invoke<TResult>(Func<TResult> func)
    {
        var dispatcher = _dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            return dispatcher.Invoke(func);
        }

        return func();
    }

    /// <summary>
    /// Hands the action to the dispatcher whenever one exists, even when called on the update
    /// thread; otherwise runs it at once and returns a completed task.
    /// </summary>
    public static Task InvokeAsync(Action action)
    {
        var dispatcher = _dispatcher;
        if (dispatcher != null)
            return dispatcher.InvokeAsync(action);

        action();
        return Task.CompletedTask;
    }

    public static Task<TResult> InvokeAsync<TResult>(Func<TResult> action)
    {
        var dispatcher = _dispatcher;
        if (dispatcher != null)
            return dispatcher.InvokeAsync(action);

        // The function runs before the task is built, so its exceptions reach the caller directly
        // instead of being stored in the task.
        return Task.FromResult(action());
    }

    /// <summary>
    /// The lock keeps a new session's loop from starting until the previous one has finished
    /// releasing its resources, since a reconnect can start a thread before the old one exits.
    /// A session's loops run only while its thread is the current update thread, so a reconnect
    /// that sets the flag again before they look still ends them.
    /// </summary>
    private static void UpdateLoop()
    {
        lock (_updateLock)
        {
            // Read before the try so the catch can log the source that was in use.
            var streamingSource = SharedStreamerSettings.Default.StreamingSource;
            try
            {
                DisplaySettingsWatcher.Initialize();
                // Requests the smaller of the configured count and the headset's maximum, so a
                // setting of 4 with a maximum of 3 gives 3.
                var initializeVirtualDisplayTask = VirtualDisplayHelper.InitializeAsync(Math.Min(StreamerSettings.Default.MonitorCount, SharedMobileSettings.Default.HmdType.GetMaxMonitorCount()));
                // The reader receives this thread as its identity and stops once a reconnect
                // installs a different update thread.
                new Thread(ReceiveFrameData)
                {
                    Name = "ReceivedFrameData Thread",
                    Priority = ThreadPriority.AboveNormal,
                }.Start(Thread.CurrentThread);

                // Created on this thread, so CheckAccess is true only here, and work queued
                // through the Invoke helpers runs in RunCallbacks below.
                _dispatcher = new DispatcherSlim();
                Scheduler = TaskScheduler.FromCurrentSynchronizationContext();
                _audioCapture = new AudioCapture();
                _microphone = new Microphone(ConnectionManager.AudioClient);
                // Audio is set up while the displays initialize; the desktop streamer is
                // constructed only after they are ready.
                initializeVirtualDisplayTask.Wait();
                _desktopStreamer = new DesktopStreamer();
                while (_isRunning && _updateThread == Thread.CurrentThread)
                {
                    _dispatcher.RunCallbacks();
                    // Re-read each pass, so a source change applies on the next iteration.
                    streamingSource = SharedStreamerSettings.Default.StreamingSource;
                    if (streamingSource == StreamingSource.Desktop)
                    {
                        _desktopStreamer.Update();
                        // Active streaming skips the sleep below and loops again immediately.
                        continue;
                    }
                    
                    if ((streamingSource == StreamingSource.Video || streamingSource == StreamingSource.LocalVideo) && !SharedMobileSettings.Default.IsVideoPaused)
                    {
                        _videoStreamer.Update();
                        continue;
                    }

                    // Paused video or an unhandled source idles here instead of spinning.
                    Thread.Sleep(1);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Error streaming " + streamingSource);
                // Disconnecting ends the session after a streaming error.
                ConnectionManager.MessagingClient.Disconnect();
            }
            finally
            {
                // Runs after a normal exit as well as after an error, before the lock is released
                // to any waiting session.
                DisplaySettingsWatcher.Shutdown();
                VirtualDisplayHelper.Shutdown();
                ReleaseResources();
            }
        }
    }

    private static void ReleaseResources()
    {
        // Clearing the field first makes later Invoke calls see no dispatcher; pending callbacks
        // then run once, with errors ignored so the disposals still happen.
        var dispatcher = Interlocked.Exchange(ref _dispatcher, null);
        try
        {
            dispatcher?.RunCallbacks();
        }
        catch
        {
        }

        // Exchanging each field to null means a repeated release finds nothing to dispose.
        Interlocked.Exchange(ref _desktopStreamer, null)?.DisposeSafe();
        Interlocked.Exchange(ref _audioCapture, null)?.DisposeSafe();
        Interlocked.Exchange(ref _microphone, null)?.DisposeSafe();
    }

    private static void ReceiveFrameData(object? updateThread)
    {
        try
        {
            // Exits at once if the session ended or was replaced before this thread started.
            if (!_isRunning || _updateThread != updateThread)
                return;

            var dataClient = ConnectionManager.DataClient;
            var dynamicSettings = DynamicSettings.Default;
            var streamerSettings = StreamerSettings.Default;
            var sharedStreamerSettings = SharedStreamerSettings.Default;
            var sharedUserSettings = SharedUserSettings.Default;

            while (_isRunning && _updateThread == updateThread)
            {
                try
                {
                    // Overwrites the shared frame data, which the input helpers below then consume
                    // by reference.
                    dataClient.ReadFrameData(_frameData);
                    if (_frameData.InputState.KeyboardState.IsActive)
                        KeyboardHelper.UpdateState(ref _frameData.InputState.KeyboardState, _frameData.LockStates);

                    // The desktop source also applies touch pointers; every other source updates
                    // only the mouse.
                    if (sharedStreamerSettings.StreamingSource == StreamingSource.Desktop)
                    {
                        TouchInputHelper.Update(ref _frameData.InputState.LeftPointerState, ref _frameData.InputState.RightPointerState);
                        MouseInputHelper.Update(ref _frameData.InputState.MouseState);
                    }
                    else
                    {
                        MouseInputHelper.Update(ref _frameData.InputState.MouseState);
                    }

                    dynamicSettings.CursorVisible = !_frameData.InputState.IsPointerActive;
                    // Latency is pushed only while the window is visible and the About tab is selected.
                    // Frame latency in seconds is stored in ms, so 0.0125 gives 12.
                    if (dynamicSettings.IsWindowVisible && streamerSettings.SelectedTab == (byte)StreamerSelectedTab.About)
                    {
                        dynamicSettings.Latency = (int)(_frameData.Latency * 1000);
                    }
                }
                catch
                {
                    // Any read or input failure disconnects the data client and ends this reader,
                    // while the update loop keeps its own exit conditions.
                    dataClient.Disconnect();
                    return;
                }
            }
        }
        finally
        {
            _frameData.FrameIndex = -1;
        }
    }

    private static void OnIsConnectedChanged(object sender, EventArgs e)
    {
        if (DynamicSettings.Default.IsConnected)
        {
            // Priority is raised for the session and lowered again on disconnect.
            CurrentProcess.PriorityClass = ProcessPriorityClass.High;

            // Set before the thread starts, because the update loop exits as soon as it finds the
            // flag false.
            _isRunning = true;
            // Replacing the field makes the loops of any older session stop.
            _updateThread = new Thread(UpdateLoop);
            _updateThread.Name = "Update Thread";
            _updateThread.IsBackground = true;
            _updateThread.Priority = ThreadPriority.AboveNormal;
            _updateThread.Start();

            KeyboardHelper.Initialize();

            // Stores only the UTC date, without the time of day.
            StreamerSettings.Default.LastConnectDate = DateTime.UtcNow.Date;
        }
        else
        {
            // Clearing the flag ends both loops; resources are released on the update thread,
            // which is not waited for here.
            _isRunning = false;
            KeyboardHelper.Shutdown();

            CurrentProcess.PriorityClass = ProcessPriorityClass.Normal;
            if (StreamerSettings.Default.LockComputer)
                MacHelper.LockComputer();
        }
    }

    private static void OnPreferredCodecChanged(object sender, EventArgs e)
    {
        // Moves the work onto the update thread, or runs it inline when no session dispatcher
        // exists.
        InvokeAsync(OnPreferredCodecChanged);
    }

    private static void OnPreferredCodecChanged()
    {
        // Ignored when no session is running.
        if (!_isRunning)
            return;

        if (SharedStreamerSettings.Default.StreamingSource == StreamingSource.Desktop)
        {
            // Only the desktop source has its streams dropped on a codec change.
            _desktopStreamer?.ReleaseStreams();
        }
    }

    private static void OnStreamingSourceChanged(object sender, StreamingSourceChangedEventArgs e)
    {
        // Runs inline on the update thread, or when no dispatcher exists; otherwise queues the
        // work there.
        if (InvokeRequired)
        {
            InvokeAsync(() => OnStreamingSourceChanged(e.OldValue));
        }
        else
        {
            OnStreamingSourceChanged(e.OldValue);
        }
    }

    private static void OnStreamingSourceChanged(StreamingSource old)
    {
        // Nothing is released while disconnected.
        if (!DynamicSettings.Default.IsConnected)
            return;

        _desktopStreamer?.ReleaseStreams();
    }
}
