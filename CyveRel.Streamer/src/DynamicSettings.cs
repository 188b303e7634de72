/*
 * Holds live streamer state: connection, routing, monitor layout, latency, cursor visibility and
 * media folders. Each setter compares the new value with the stored one, and only on a change
 * stores it and raises PropertyChanged, a dedicated event, or both, so assigning the same value
 * does nothing. The Monitors setter and the videos refresh also write into
 * StreamerSettings.Default, and the Monitors setter into SharedStreamerSettings.Default as well.
 * Initialize seeds an empty monitor array and resolves the video and screenshot folders
 * synchronously. The async refresh methods repeat that work through Task.Run, so their change
 * notifications come from a thread-pool thread.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CyveRel.Core;
using CyveRel.Mobile;
using CyveRel.Net;
using Xenko.VR;

namespace CyveRel.Streamer;

[Preserve(AllMembers = true)]
internal class DynamicSettings : SettingsBase<DynamicSettings>
{
    /// <summary>
    /// One shared args instance passed on every Latency change; Latency is the only property here
    /// that uses the overload taking event args.
    /// </summary>
    private static readonly PropertyChangedEventArgs LatencyChangedEventArgs = new PropertyChangedEventArgs("Latency");
    /// <summary>
    /// Starts empty rather than null, so RouterUrl is non-null before its first assignment.
    /// </summary>
    private string _routerUrl = string.Empty;

    private bool _isConnected;

    private string? _adapterName;

    private bool _isLocalTrafficEncrypted;

    /// <summary>
    /// Has no initializer and is assigned an empty array in Initialize; the Monitors setter and
    /// SwitchMonitor read its Length without a null check.
    /// </summary>
    private MonitorInfo[] _monitors;

    private int _monitorStartIndex;

    private bool _cursorVisible;

    private int _latency;

    private bool _isAppCheckerWindowVisible;

    private string? _videosRootPath;

    private string? _screenshotsRootPath;

    private string[]? _videoFolders;

    private NetworkConnectionType _connectionType;

    private RoutingStatus _routingStatus;

    private bool _hasModifiedHostFile;

    public event EventHandler? IsConnectedChanged;

    public event EventHandler? MonitorStartIndexChanged;

    public event EventHandler? CursorVisibleChanged;

    public event EventHandler? ConnectionTypeChanged;

    public event EventHandler? RoutingStatusChanged;

    public event EventHandler? RouterUrlChanged;

    public event EventHandler? LatencyChanged;

    public event EventHandler? VideoFoldersChanged;

    public bool IsConnected
    {
        get
        {
            return _isConnected;
        }
        set
        {
            if (value != _isConnected)
            {
                _isConnected = value;
                // Unlike most setters here, the property notification goes out before the
                // dedicated event.
                OnPropertyChanged("IsConnected");
                this.IsConnectedChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public string? AdapterName
    {
        get
        {
            return _adapterName;
        }
        set
        {
            if (value != _adapterName)
            {
                _adapterName = value;
                OnPropertyChanged("AdapterName");
            }
        }
    }

    public bool IsLocalTrafficEncrypted
    {
        get
        {
            return _isLocalTrafficEncrypted;
        }
        set
        {
            if (value != _isLocalTrafficEncrypted)
            {
                _isLocalTrafficEncrypted = value;
                OnPropertyChanged("IsLocalTrafficEncrypted");
            }
        }
    }

    public MonitorInfo[] Monitors
    {
        get
        {
            return _monitors;
        }
        set
        {
            // Reference comparison only: a new array with identical contents still runs the whole
            // setter.
            if (value == _monitors)
            {
                return;
            }

            _monitors = value;
            // Clamps the start index when the new list is shorter: index 2 with a 2-element array
            // resets to 0. That raises MonitorStartIndexChanged before the Monitors notification.
            // With an empty array the index is already 0 and nothing fires.
            if (_monitorStartIndex >= value.Length)
            {
                MonitorStartIndex = 0;
            }

            int length = value.Length;
            // Seeds the persisted monitor count only while it is still 0, capped by the headset's
            // limit: 3 monitors with a limit of 2 stores 2. A nonzero count is left alone.
            if (StreamerSettings.Default.MonitorCount == 0)
            {
                StreamerSettings.Default.MonitorCount = Math.Min(length, SharedMobileSettings.Default.HmdType.GetMaxMonitorCount());
            }

            // Switching is offered only with two or more monitors, matching the guard in
            // SwitchMonitor.
            SharedStreamerSettings.Default.CanSwitchMonitor = length > 1;
            OnPropertyChanged("Monitors");
        }
    }

    public int MonitorStartIndex
    {
        get
        {
            return _monitorStartIndex;
        }
        set
        {
            if (value != _monitorStartIndex)
            {
                _monitorStartIndex = value;
                OnMonitorStartIndexChanged(EventArgs.Empty);
                OnPropertyChanged("MonitorStartIndex");
            }
        }
    }

    public bool CursorVisible
    {
        get
        {
            return _cursorVisible;
        }
        set
        {
            if (value != _cursorVisible)
            {
                _cursorVisible = value;
                OnCursorVisibleChanged(EventArgs.Empty);
                OnPropertyChanged("CursorVisible");
            }
        }
    }

    public int Latency
    {
        get
        {
            return _latency;
        }
        set
        {
            if (value != _latency)
            {
                _latency = value;
                this.LatencyChanged?.Invoke(this, EventArgs.Empty);
                OnPropertyChanged(LatencyChangedEventArgs);
            }
        }
    }

    public bool IsAppCheckerWindowVisible
    {
        get
        {
            return _isAppCheckerWindowVisible;
        }
        set
        {
            if (value != _isAppCheckerWindowVisible)
            {
                _isAppCheckerWindowVisible = value;
                OnPropertyChanged("IsAppCheckerWindowVisible");
            }
        }
    }

    public string? VideosRootPath
    {
        get
        {
            return _videosRootPath;
        }
        private set
        {
            if (value != _videosRootPath)
            {
                _videosRootPath = value;
                OnPropertyChanged("VideosRootPath");
            }
        }
    }

    public string[]? VideoFolders
    {
        get
        {
            return _videoFolders;
        }
        private set
        {
            // Reference-equal arrays, and two non-null arrays with the same elements in the same
            // order, are ignored. A change to or from null always counts. Only VideoFoldersChanged
            // fires here, not PropertyChanged.
            if (value != _videoFolders && (value == null || _videoFolders == null || !value.SequenceEqual(_videoFolders)))
            {
                _videoFolders = value;
                this.VideoFoldersChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public string? ScreenshotsRootPath
    {
        get
        {
            return _screenshotsRootPath;
        }
        private set
        {
            if (value != _screenshotsRootPath)
            {
                _screenshotsRootPath = value;
                OnPropertyChanged("ScreenshotsRootPath");
            }
        }
    }

    public string RouterUrl
    {
        get
        {
            return _routerUrl;
        }
        set
        {
            if (value != _routerUrl)
            {
                _routerUrl = value;
                this.RouterUrlChanged?.Invoke(this, EventArgs.Empty);
                OnPropertyChanged("RouterUrl");
            }
        }
    }

    public NetworkConnectionType ConnectionType
    {
        get
        {
            return _connectionType;
        }
        set
        {
            if (value != _connectionType)
            {
                _connectionType = value;
                this.ConnectionTypeChanged?.Invoke(this, EventArgs.Empty);
                OnPropertyChanged("ConnectionType");
            }
        }
    }

    public RoutingStatus RoutingStatus
    {
        get
        {
            return _routingStatus;
        }
        set
        {
            if (value != _routingStatus)
            {
                _routingStatus = value;
                this.RoutingStatusChanged?.Invoke(this, EventArgs.Empty);
                OnPropertyChanged("RoutingStatus");
            }
        }
    }

    public bool HasModifiedHostFile
    {
        get
        {
            return _hasModifiedHostFile;
        }
        set
        {
            if (value != _hasModifiedHostFile)
            {
                _hasModifiedHostFile = value;
                OnPropertyChanged("HasModifiedHostFile");
            }
        }
    }

    /// <summary>
    /// These plain auto-properties raise no notifications.
    /// </summary>
    public bool ForceKeyFrame { get; set; }

    public bool IsWindowVisible { get; set; }

    public bool NeedsVideoFolderRefresh { get; set; }

    public string? ComputerID { get; private set; }

    public void SwitchMonitor()
    {
        // Cycles through the monitors: with 3 monitors, index 2 wraps to (2+1)%3 = 0. With one
        // monitor or none, nothing changes.
        if (_monitors.Length > 1)
        {
            MonitorStartIndex = (_monitorStartIndex + 1) % _monitors.Length;
        }
    }

    public Task RefreshVideoFoldersAsync()
    {
        // Cleared synchronously, before the refresh has run; the refresh then sets VideosRootPath
        // and VideoFolders on a thread-pool thread.
        NeedsVideoFolderRefresh = false;
        return Task.Run(RefreshVideosFolders);
    }

    protected virtual void OnMonitorStartIndexChanged(EventArgs e)
    {
        this.MonitorStartIndexChanged?.Invoke(this, e);
    }

    protected virtual void OnCursorVisibleChanged(EventArgs e)
    {
        this.CursorVisibleChanged?.Invoke(this, e);
    }

    public Task RefreshScreenshotsFolderAsync()
    {
        return Task.Run(RefreshScreenshotsFolder);
    }

    private void RefreshScreenshotsFolder()
    {
        string path = StreamerSettings.Default.ScreenshotsRootPath;
        // A null or nonexistent configured path falls back to the desktop folder. Unlike the
        // videos refresh, the persisted setting is not written back.
        if (path == null || !Directory.Exists(path))
        {
            path = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        }

        ScreenshotsRootPath = path;
    }

    private void RefreshVideosFolders()
    {
        // Any exception in this block is swallowed; values assigned before the failure stay set.
        try
        {
            string path = StreamerSettings.Default.VideosRootPath;
            // Same fallback, here to the user's videos folder.
            if (path == null || !Directory.Exists(path))
            {
                path = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            }

            // Ensures a trailing separator, so a path ending in "Movies" gains a final "/". An
            // empty path makes the index throw, which the catch absorbs.
            if (path != null && path[path.Length - 1] != Path.DirectorySeparatorChar)
            {
                path += Path.DirectorySeparatorChar;
            }

            VideosRootPath = path;
            if (path != null)
            {
                // The resolved path, fallback included, is written back to the persisted setting.
                StreamerSettings.Default.VideosRootPath = path;
                VideoFolders = Directory.EnumerateDirectories(path).Where(delegate (string d)
                {
                    // Keeps only subdirectories whose attributes include ReparsePoint; ordinary
                    // folders are left out.
                    FileAttributes attributes = File.GetAttributes(d);
                    return attributes.HasFlag(FileAttributes.ReparsePoint);
                }).ToArray();
            }
        }
        catch
        {
        }
    }

    protected override void Initialize()
    {
        // Must run before anything reads Monitors, since the field has no initializer.
        _monitors = Array.Empty<MonitorInfo>();
        ComputerID = MacHelper.GetComputerID();
        // Both folders are resolved synchronously here, unlike the Task.Run wrappers.
        RefreshVideosFolders();
        RefreshScreenshotsFolder();
    }
}
