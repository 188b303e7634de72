/*
 * Holds the streamer's user settings as change-notifying properties, which a base class saves as
 * JSON to one shared file. Per-platform account IDs are kept in SecureStorage instead. Every
 * setter follows the same order: compare, store, then raise PropertyChanged and any per-setting
 * event. A few setters also act beyond that: StartWithMacOS registers launch at login, and
 * ShowPairingRequests clears queued requests. Initialize runs after loading; it applies the
 * last-connect rule and reads the IDs from storage. GetAccessTokens, CanAddAccountID and
 * TryAddAccountID treat each platform as a single ID slot. The streaming session code listens to
 * PreferredCodecChanged, writes LastConnectDate on connect and reads MonitorCount when it builds
 * virtual displays.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using CyveRel.Core;
using CyveRel.Interfaces;
using CyveRel.Net;

namespace CyveRel.Streamer
{
    /// <summary>
    /// Settings persisted as JSON through the base class; account IDs are excluded from the JSON
    /// and kept in SecureStorage under the keys below instead.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class StreamerSettings : SerializedSettingsBase<StreamerSettings>
    {
        /// <summary>
        /// SecureStorage keys, one per headset platform; renaming any of them orphans IDs already
        /// stored under the old key.
        /// </summary>
        private const string MetaIDKey = "com.CyveRel.userid";
        /// <summary>
        /// Each of these keys pairs with one platform's ID field and property setter below;
        /// Initialize reads all five back at startup.
        /// </summary>
        private const string PicoIDKey = "com.CyveRel.picouserid";
        private const string GoogleIDKey = "com.CyveRel.googleuserid";
        private const string PFDIDKey = "com.CyveRel.pfduserid";
        private const string ViveIDKey = "com.CyveRel.viveportuserid";

        /// <summary>
        /// Static, so the path is computed once per process and shared by every instance.
        /// </summary>
        private static string _fileName;

        /// <summary>
        /// The session code compares this with the About tab value to decide whether to publish
        /// latency figures.
        /// </summary>
        private int _selectedTab;
        /// <summary>
        /// IncrementServerRotation keeps it in 0..5, but the setter itself accepts any int.
        /// </summary>
        private int _serverRotation;
        private string _metaID;
        private string _picoID;
        private string _googleID;
        private string _viveID;
        private string _pfdID;
        private bool _allowRemoteConnections;
        private bool _encryptLocalTraffic;
        private bool _autoAdjustBitrate;
        /// <summary>
        /// This is the only field with a non-default initializer, so before loading it reads true
        /// while the other flags read false.
        /// </summary>
        private bool _startWithMacOS = true;
        private bool _startMinimizedInTray;
        private bool _streamAudio;
        private bool _autoSelectMicrophone;
        private bool _lockComputer;
        private bool _showPairingRequests;
        /// <summary>
        /// PreferredCodec compares against this field, so an event fires only when the loaded or
        /// assigned codec differs.
        /// </summary>
        private MacCodec _preferredCodec;
        private string _codecName;
        private string _videosRootPath;
        private string _screenshotsRootPath;
        /// <summary>
        /// The default DateTime value stands for "never recorded", and Initialize replaces it on
        /// the first run.
        /// </summary>
        private DateTime _lastConnectDate;
        /// <summary>
        /// The session code takes the smaller of this and the headset's maximum monitor count, so a
        /// larger value here is capped, not rejected.
        /// </summary>
        private int _monitorCount;

        /// <summary>
        /// Each event is raised only after its field holds the new value, so handlers that read the
        /// property see the update.
        /// </summary>
        public event EventHandler SelectedTabChanged;
        public event EventHandler AllowRemoteConnectionsChanged;
        public event EventHandler EncryptLocalTrafficChanged;
        public event EventHandler AutoAdjustBitrateChanged;
        public event EventHandler StreamAudioChanged;
        public event EventHandler AutoSelectMicrophoneChanged;
        public event EventHandler ShowPairingRequestsChanged;
        public event EventHandler PreferredCodecChanged;
        public event EventHandler MonitorCountChanged;
        /// <summary>
        /// CodecNameChanged and MonitorCountChanged are raised directly from their setters and have
        /// no protected virtual hook.
        /// </summary>
        public event EventHandler CodecNameChanged;

        /// <summary>
        /// The value check makes repeated assignments of the same tab silent: no event and no
        /// PropertyChanged.
        /// </summary>
        public int SelectedTab
        {
            get { return _selectedTab; }
            set
            {
                if (value != _selectedTab)
                {
                    _selectedTab = value;
                    // The dedicated event fires before PropertyChanged here; several other setters
                    // use the reverse order.
                    OnSelectedTabChanged(EventArgs.Empty);
                    OnPropertyChanged(nameof(SelectedTab));
                }
            }
        }

        /// <summary>
        /// There is no dedicated event for this; only PropertyChanged reports a change.
        /// </summary>
        public int ServerRotation
        {
            get { return _serverRotation; }
            set
            {
                if (value != _serverRotation)
                {
                    _serverRotation = value;
                    OnPropertyChanged(nameof(ServerRotation));
                }
            }
        }

        /// <summary>
        /// Not written to the settings file; the setter writes straight to SecureStorage and
        /// Initialize reads it back.
        /// </summary>
        [JsonIgnore]
        public string MetaID
        {
            get { return _metaID; }
            set
            {
                // SecureStorage is written only when the value actually changes, so assigning the
                // same ID again costs nothing.
                if (value != _metaID)
                {
                    _metaID = value;
                    // The write happens before any notification, so a handler reacting to MetaID
                    // already finds the new value in storage.
                    SecureStorage.Set(MetaIDKey, value);
                    OnPropertyChanged(nameof(MetaID));
                    // MetaIDs and HasValidAccountID are derived from this field, so bindings to
                    // them are notified as well.
                    OnPropertyChanged(nameof(MetaIDs));
                    OnPropertyChanged(nameof(HasValidAccountID));
                }
            }
        }

        /// <summary>
        /// Same pattern as MetaID with its own key; the three notifications keep PicoID, PicoIDs
        /// and HasValidAccountID bindings in step.
        /// </summary>
        [JsonIgnore]
        public string PicoID
        {
            get { return _picoID; }
            set
            {
                if (value != _picoID)
                {
                    _picoID = value;
                    SecureStorage.Set(PicoIDKey, value);
                    OnPropertyChanged(nameof(PicoID));
                    OnPropertyChanged(nameof(PicoIDs));
                    OnPropertyChanged(nameof(HasValidAccountID));
                }
            }
        }

        /// <summary>
        /// Same store-then-notify pattern as MetaID, using the Vive key.
        /// </summary>
        [JsonIgnore]
        public string ViveID
        {
            get { return _viveID; }
            set
            {
                if (value != _viveID)
                {
                    _viveID = value;
                    SecureStorage.Set(ViveIDKey, value);
                    OnPropertyChanged(nameof(ViveID));
                    OnPropertyChanged(nameof(ViveIDs));
                    OnPropertyChanged(nameof(HasValidAccountID));
                }
            }
        }

        /// <summary>
        /// Same store-then-notify pattern as MetaID, using the Google key.
        /// </summary>
        [JsonIgnore]
        public string GoogleID
        {
            get { return _googleID; }
            set
            {
                if (value != _googleID)
                {
                    _googleID = value;
                    SecureStorage.Set(GoogleIDKey, value);
                    OnPropertyChanged(nameof(GoogleID));
                    OnPropertyChanged(nameof(GoogleIDs));
                    OnPropertyChanged(nameof(HasValidAccountID));
                }
            }
        }

        /// <summary>
        /// Same store-then-notify pattern as MetaID, using the PFD key.
        /// </summary>
        [JsonIgnore]
        public string PFDID
        {
            get { return _pfdID; }
            set
            {
                if (value != _pfdID)
                {
                    _pfdID = value;
                    SecureStorage.Set(PFDIDKey, value);
                    OnPropertyChanged(nameof(PFDID));
                    OnPropertyChanged(nameof(PFDIDs));
                    OnPropertyChanged(nameof(HasValidAccountID));
                }
            }
        }

        /// <summary>
        /// True when at least one platform has a non-empty ID; null and empty count the same.
        /// </summary>
        [JsonIgnore]
        public bool HasValidAccountID => !string.IsNullOrEmpty(_metaID) || !string.IsNullOrEmpty(_picoID) || !string.IsNullOrEmpty(_viveID) || !string.IsNullOrEmpty(_googleID) || !string.IsNullOrEmpty(_pfdID);

        /// <summary>
        /// Holds at most the single Meta ID; empty string, never null, when no ID is set.
        /// </summary>
        [JsonIgnore]
        public string MetaIDs
        {
            get
            {
                var sb = new StringBuilder();
                // The field is read once into a local, so the emptiness check and the append use
                // the same value even if the setter runs in between.
                var metaID = _metaID;
                if (!string.IsNullOrEmpty(metaID))
                    sb.Append(metaID);

                // For example, a null or empty field gives "", and "abc" gives "abc".
                return sb.Length == 0 ? string.Empty : sb.ToString();
            }
        }

        /// <summary>
        /// The same one-ID projection as MetaIDs, for the Pico field.
        /// </summary>
        [JsonIgnore]
        public string PicoIDs
        {
            get
            {
                var sb = new StringBuilder();
                var picoID = _picoID;
                if (!string.IsNullOrEmpty(picoID))
                    sb.Append(picoID);

                return sb.Length == 0 ? string.Empty : sb.ToString();
            }
        }

        [JsonIgnore]
        public string ViveIDs
        {
            get
            {
                var sb = new StringBuilder();
                var viveID = _viveID;
                if (!string.IsNullOrEmpty(viveID))
                    sb.Append(viveID);

                return sb.Length == 0 ? string.Empty : sb.ToString();
            }
        }

        [JsonIgnore]
        public string GoogleIDs
        {
            get
            {
                var sb = new StringBuilder();
                var googleID = _googleID;
                if (!string.IsNullOrEmpty(googleID))
                    sb.Append(googleID);

                return sb.Length == 0 ? string.Empty : sb.ToString();
            }
        }

        [JsonIgnore]
        public string PFDIDs
        {
            get
            {
                var sb = new StringBuilder();
                var pfdID = _pfdID;
                if (!string.IsNullOrEmpty(pfdID))
                    sb.Append(pfdID);

                return sb.Length == 0 ? string.Empty : sb.ToString();
            }
        }

        /// <summary>
        /// DefaultValue describes the serialized default only; the field itself starts false until
        /// the base class applies defaults or loads the file.
        /// </summary>
        [DefaultValue(true)]
        public bool AllowRemoteConnections
        {
            // Loaded values also arrive through this setter, and any that differ raise both
            // notifications.
            get { return _allowRemoteConnections; }
            set
            {
                if (value != _allowRemoteConnections)
                {
                    _allowRemoteConnections = value;
                    // PropertyChanged is raised before the dedicated event here, the reverse of
                    // SelectedTab.
                    OnPropertyChanged(nameof(AllowRemoteConnections));
                    OnAllowRemoteConnectionsChanged(EventArgs.Empty);
                }
            }
        }

        public bool EncryptLocalTraffic
        {
            get { return _encryptLocalTraffic; }
            set
            {
                if (value != _encryptLocalTraffic)
                {
                    _encryptLocalTraffic = value;
                    OnPropertyChanged(nameof(EncryptLocalTraffic));
                    OnEncryptLocalTrafficChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// As with AllowRemoteConnections, the DefaultValue applies to serialization, not to the
        /// field's start value.
        /// </summary>
        [DefaultValue(true)]
        public bool AutoAdjustBitrate
        {
            get { return _autoAdjustBitrate; }
            set
            {
                if (value != _autoAdjustBitrate)
                {
                    _autoAdjustBitrate = value;
                    OnPropertyChanged(nameof(AutoAdjustBitrate));
                    OnAutoAdjustBitrateChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Changing this also registers or unregisters launch at login, fire-and-forget, so a
        /// failure there does not reach the setter.
        /// </summary>
        [DefaultValue(true)]
        public bool StartWithMacOS
        {
            get { return _startWithMacOS; }
            set
            {
                if (value != _startWithMacOS)
                {
                    _startWithMacOS = value;
                    OnPropertyChanged(nameof(StartWithMacOS));
                    DaemonHelper.ExecuteAsync(value ? DaemonOperation.StartWithMacOS : DaemonOperation.DontStartWithMacOS).Forget();
                }
            }
        }

        /// <summary>
        /// Carries no event of its own; only PropertyChanged reports it.
        /// </summary>
        public bool StartMinimizedInTray
        {
            get { return _startMinimizedInTray; }
            set
            {
                if (value != _startMinimizedInTray)
                {
                    _startMinimizedInTray = value;
                    OnPropertyChanged(nameof(StartMinimizedInTray));
                }
            }
        }

        [DefaultValue(true)]
        public bool StreamAudio
        {
            get { return _streamAudio; }
            set
            {
                if (value != _streamAudio)
                {
                    _streamAudio = value;
                    OnPropertyChanged(nameof(StreamAudio));
                    OnStreamAudioChanged(EventArgs.Empty);
                }
            }
        }

        [DefaultValue(true)]
        public bool AutoSelectMicrophone
        {
            get { return _autoSelectMicrophone; }
            set
            {
                if (value != _autoSelectMicrophone)
                {
                    _autoSelectMicrophone = value;
                    OnPropertyChanged(nameof(AutoSelectMicrophone));
                    OnAutoSelectMicrophoneChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// The session code reads this when the headset disconnects and locks the computer if it is
        /// true.
        /// </summary>
        [DefaultValue(false)]
        public bool LockComputer
        {
            get { return _lockComputer; }
            set
            {
                if (value != _lockComputer)
                {
                    _lockComputer = value;
                    OnPropertyChanged(nameof(LockComputer));
                }
            }
        }

        [DefaultValue(true)]
        public bool ShowPairingRequests
        {
            get { return _showPairingRequests; }
            set
            {
                if (value != _showPairingRequests)
                {
                    _showPairingRequests = value;
                    // Turning requests back on clears any pairing requests queued while they were
                    // hidden, so stale ones are not shown.
                    if (value)
                        ComputerDiscoveryClient.ClearPairingRequests();

                    OnPropertyChanged(nameof(ShowPairingRequests));
                    OnShowPairingRequestsChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// The session code marshals the resulting PreferredCodecChanged onto its update thread,
        /// where desktop streams are released and rebuilt.
        /// </summary>
        [DefaultValue(MacCodec.Automatic)]
        public MacCodec PreferredCodec
        {
            get { return _preferredCodec; }
            set
            {
                if (value != _preferredCodec)
                {
                    _preferredCodec = value;
                    OnPropertyChanged(nameof(PreferredCodec));
                    // This event reaches the session handler, which drops the work when no session
                    // is running.
                    OnPreferredCodecChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Unlike the other string settings, this one raises its own event in addition to
        /// PropertyChanged.
        /// </summary>
        public string CodecName
        {
            get { return _codecName; }
            set
            {
                if (value != _codecName)
                {
                    _codecName = value;
                    // The event fires before PropertyChanged, so event handlers run before
                    // bindings refresh.
                    CodecNameChanged?.Invoke(this, EventArgs.Empty);
                    OnPropertyChanged(nameof(CodecName));
                }
            }
        }

        /// <summary>
        /// Paths are stored as given, with no validation or normalization.
        /// </summary>
        public string VideosRootPath
        {
            get { return _videosRootPath; }
            set
            {
                if (value != _videosRootPath)
                {
                    _videosRootPath = value;
                    OnPropertyChanged(nameof(VideosRootPath));
                }
            }
        }

        public string ScreenshotsRootPath
        {
            get { return _screenshotsRootPath; }
            set
            {
                if (value != _screenshotsRootPath)
                {
                    _screenshotsRootPath = value;
                    OnPropertyChanged(nameof(ScreenshotsRootPath));
                }
            }
        }

        /// <summary>
        /// The session code sets this to the UTC date on every connect, and Initialize measures the
        /// 60-day rule from it.
        /// </summary>
        public DateTime LastConnectDate
        {
            get { return _lastConnectDate; }
            set
            {
                if (value != _lastConnectDate)
                {
                    _lastConnectDate = value;
                    OnPropertyChanged(nameof(LastConnectDate));
                }
            }
        }

        /// <summary>
        /// Changing the count does not resize existing virtual displays here; it only notifies
        /// listeners.
        /// </summary>
        public int MonitorCount
        {
            get { return _monitorCount; }
            set
            {
                if (value != _monitorCount)
                {
                    _monitorCount = value;
                    OnPropertyChanged(nameof(MonitorCount));
                    // The event follows PropertyChanged, the reverse of CodecName.
                    MonitorCountChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Cycles 0..5: from 5 the next value is 0. The save runs on the thread pool so the caller
        /// is not blocked by file I/O.
        /// </summary>
        public void IncrementServerRotation()
        {
            ServerRotation = (_serverRotation + 1) % 6;
            // The returned task is not awaited, so a failed save does not reach the caller.
            Task.Run(() => Save());
        }

        /// <summary>
        /// Builds one token per platform with a non-empty ID, in the order Meta, Pico, Google,
        /// Vive, PFD. Returns false with an empty array when no ID is set.
        /// </summary>
        public bool GetAccessTokens(out PlatformAccessToken[] accessTokens)
        {
            // The capacity is only a starting size; the list grows to hold up to five tokens.
            var tokens = new List<PlatformAccessToken>(2);
            var accountIDs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(_metaID))
            {
                accountIDs.Add(_metaID);
                tokens.Add(new PlatformAccessToken(Platform.Meta, _metaID));
            }

            // Pico IDs use case-sensitive comparison; every other platform ignores case.
            var picoIDs = new HashSet<string>(StringComparer.Ordinal);
            // Each platform adds at most one token because each slot holds a single string.
            if (!string.IsNullOrEmpty(_picoID))
            {
                picoIDs.Add(_picoID);
                tokens.Add(new PlatformAccessToken(Platform.Pico, _picoID));
            }

            var googleIDs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(_googleID))
            {
                googleIDs.Add(_googleID);
                tokens.Add(new PlatformAccessToken(Platform.Google, _googleID));
            }

            var viveIDs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(_viveID))
            {
                viveIDs.Add(_viveID);
                tokens.Add(new PlatformAccessToken(Platform.Vive, _viveID));
            }

            var pfdIDs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(_pfdID))
            {
                pfdIDs.Add(_pfdID);
                tokens.Add(new PlatformAccessToken(Platform.PFD, _pfdID));
            }

            // With Meta and Vive set, for example, the array is [Meta, Vive] and the method
            // returns true.
            accessTokens = tokens.ToArray();
            // The out array is never null, so callers can enumerate it without checking the return
            // value.
            return accessTokens.Length > 0;
        }

        /// <summary>
        /// Each platform holds one ID, so an ID can be added only while that platform's slot is
        /// empty. Platform values at or below Meta are all handled as Meta.
        /// </summary>
        public bool CanAddAccountID(Platform platform, string accountID)
        {
            // Platform values above PFD match no case and fall through to false.
            switch (platform)
            {
                // While the slot is filled, the method returns false whatever accountID is.
                case <= Platform.Meta:
                    if (string.IsNullOrEmpty(_metaID))
                        return !StringComparer.OrdinalIgnoreCase.Equals(accountID, _metaID);
                    // Reached only when the slot is already filled.
                    break;

                case Platform.Pico:
                    if (string.IsNullOrEmpty(_picoID))
                        return !StringComparer.Ordinal.Equals(accountID, _picoID);
                    break;

                case Platform.Google:
                    if (string.IsNullOrEmpty(_googleID))
                        return !StringComparer.OrdinalIgnoreCase.Equals(accountID, _googleID);
                    break;

                case Platform.Vive:
                    if (string.IsNullOrEmpty(_viveID))
                        return !StringComparer.OrdinalIgnoreCase.Equals(accountID, _viveID);
                    break;

                case Platform.PFD:
                    if (string.IsNullOrEmpty(_pfdID))
                        return !StringComparer.OrdinalIgnoreCase.Equals(accountID, _pfdID);
                    break;
            }

            // Also reached for any platform without a case, so an unknown platform can never
            // receive an ID.
            return false;
        }

        /// <summary>
        /// Fills the platform's slot only when it is empty and never overwrites an existing ID.
        /// Goes through the property setter so the ID is saved to SecureStorage and change events
        /// fire.
        /// </summary>
        public bool TryAddAccountID(Platform platform, string accountID)
        {
            // Only the slot is checked here, not accountID; the comparison lives in
            // CanAddAccountID.
            switch (platform)
            {
                case <= Platform.Meta:
                    if (string.IsNullOrEmpty(_metaID))
                    {
                        // If accountID equals the current empty value, the setter changes nothing,
                        // yet this branch still reports true.
                        MetaID = accountID;
                        return true;
                    }

                    break;

                case Platform.Pico:
                    if (string.IsNullOrEmpty(_picoID))
                    {
                        PicoID = accountID;
                        return true;
                    }

                    break;

                case Platform.Google:
                    if (string.IsNullOrEmpty(_googleID))
                    {
                        GoogleID = accountID;
                        return true;
                    }

                    break;

                case Platform.Vive:
                    if (string.IsNullOrEmpty(_viveID))
                    {
                        ViveID = accountID;
                        return true;
                    }

                    break;

                case Platform.PFD:
                    if (string.IsNullOrEmpty(_pfdID))
                    {
                        PFDID = accountID;
                        return true;
                    }

                    break;
            }

            // Reached when the slot is filled or the platform has no case; the existing ID is left
            // untouched.
            return false;
        }

        /// <summary>
        /// These hooks are protected virtual, so an override that skips the base call stops the
        /// public event from firing.
        /// </summary>
        protected virtual void OnSelectedTabChanged(EventArgs e)
        {
            SelectedTabChanged?.Invoke(this, e);
        }

        protected virtual void OnStreamAudioChanged(EventArgs e)
        {
            StreamAudioChanged?.Invoke(this, e);
        }

        protected virtual void OnAutoSelectMicrophoneChanged(EventArgs e)
        {
            AutoSelectMicrophoneChanged?.Invoke(this, e);
        }

        protected virtual void OnShowPairingRequestsChanged(EventArgs e)
        {
            ShowPairingRequestsChanged?.Invoke(this, e);
        }

        protected virtual void OnPreferredCodecChanged(EventArgs e)
        {
            PreferredCodecChanged?.Invoke(this, e);
        }

        protected virtual void OnAllowRemoteConnectionsChanged(EventArgs e)
        {
            AllowRemoteConnectionsChanged?.Invoke(this, e);
        }

        protected virtual void OnEncryptLocalTrafficChanged(EventArgs e)
        {
            EncryptLocalTrafficChanged?.Invoke(this, e);
        }

        protected virtual void OnAutoAdjustBitrateChanged(EventArgs e)
        {
            AutoAdjustBitrateChanged?.Invoke(this, e);
        }

        protected override string GetFileName()
        {
            // Resolved once and cached; every instance shares one file under the common app data
            // folder.
            return _fileName ?? (_fileName = Path.Combine(AssemblyHelper.CommonAppDataPath, "StreamerSettings.json"));
        }

        /// <summary>
        /// Runs after the base class has loaded the file, so _lastConnectDate already holds the
        /// saved value here.
        /// </summary>
        protected override void Initialize()
        {
            // Calling the base first means the fields hold the loaded values before the date rule
            // reads them.
            base.Initialize();
            // Using the date only makes the comparison whole days; for example, a last connect 61
            // days ago exceeds 60, which sets StartWithMacOS to false and, through its setter,
            // unregisters launch at login.
            var now = DateTime.UtcNow.Date;
            // The first run backdates the date by 55 days. Without a connection in the next 5
            // days, the 60-day rule below turns off launch at login.
            if (_lastConnectDate == default)
                LastConnectDate = now - TimeSpan.FromDays(55);
            else if (now - _lastConnectDate > TimeSpan.FromDays(60))
                StartWithMacOS = false;

            // IDs are loaded into the fields directly, skipping the setters, so nothing is written
            // back to storage and no change events fire at startup.
            _metaID = SecureStorage.Get(MetaIDKey);
            // Each Get result goes straight into its field, so a key missing from storage leaves
            // whatever Get returns for it.
            _picoID = SecureStorage.Get(PicoIDKey);
            _googleID = SecureStorage.Get(GoogleIDKey);
            _viveID = SecureStorage.Get(ViveIDKey);
            _pfdID = SecureStorage.Get(PFDIDKey);
        }
    }
}
