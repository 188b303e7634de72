/*
 * Per-user streaming and VR settings that raise change notifications. Each property setter does
 * nothing when the incoming value equals the stored one. Otherwise it stores the value, passes it
 * to the base class's OnPropertyChanged, and then raises that property's own event. The class
 * passes itself as the base's type argument. It overrides two message-type properties that tell
 * the base which MessageType to use for a full reload and which for a single-property change.
 */
using SmartAssembly.Attributes;
using System;
using System.ComponentModel;
using System.Security.Cryptography;
using CyveRel.Core;
using CyveRel.Interfaces;
using CyveRel.Net;

namespace CyveRel.Mobile
{
    /// <summary>
    /// These attributes keep the type and its member names intact, so the names other code relies
    /// on stay stable.
    /// </summary>
    [DoNotPruneType, DoNotObfuscateType]
    public class SharedUserSettings : NetworkSettingsBase<SharedUserSettings>
    {
        /// <summary>
        /// The attribute targets the compiler-generated delegate field, so subscribers are not
        /// serialized along with the settings. Each event is raised only after its backing field is
        /// updated, and only when the value actually differs.
        /// </summary>
        [field: NonSerialized]
        public event EventHandler VRFramerateChanged;

        [field: NonSerialized]
        public event EventHandler VRGraphicsQualityChanged;

        [field: NonSerialized]
        public event EventHandler DesktopBitrateLimitChanged;

        [field: NonSerialized]
        public event EventHandler VRBitrateLimitChanged;

        [field: NonSerialized]
        public event EventHandler GammaChanged;

        [field: NonSerialized]
        public event EventHandler UseOptimalResolutionChanged;

        [field: NonSerialized]
        public event EventHandler EmulateGamepadChanged;

        [field: NonSerialized]
        public event EventHandler MicPassthroughChanged;

        [field: NonSerialized]
        public event EventHandler MicVolumeChanged;

        [field: NonSerialized]
        public event EventHandler SlicedEncodingChanged;

        [field: NonSerialized]
        public event EventHandler IncreaseVideoNominalRangeChanged;

        [field: NonSerialized]
        public event EventHandler ForwardTrackingDataChanged;

        [field: NonSerialized]
        public event EventHandler EmulateTrackersChanged;

        [field: NonSerialized]
        public event EventHandler EmulateIndexControllersChanged;

        /// <summary>
        /// Backing fields start at CLR defaults: 0, false, or the zero enum member. DefaultValue
        /// attributes are metadata and do not assign these fields themselves.
        /// </summary>
        private Framerate _vrFramerate;
        private VRGraphicsQuality _vrGraphicsQuality;
        private float _desktopBitrateLimit;
        private float _vrBitrateLimit;
        private float _gamma;
        private bool _useOptimalResolution;
        private bool _emulateGamepad;
        private bool _micPassthrough;
        private float _micVolume;
        private bool _increaseVideoNominalRange;
        private bool _forwardTrackingData;
        private bool _emulateTrackers;
        private bool _emulateIndexControllers;

        /// <summary>
        /// Framerate.Default is 0, which is also the field's initial value, so the attribute and
        /// the starting state agree.
        /// </summary>
        [DefaultValue(Framerate.Default)]
        public Framerate VRFramerate
        {
            get => _vrFramerate;
            set
            {
                // The new value is stored before any notification. Handlers for OnPropertyChanged
                // or VRFramerateChanged that read VRFramerate therefore already see the new value.
                if (value != _vrFramerate)
                {
                    _vrFramerate = value;
                    OnPropertyChanged(value);
                    OnVRFramerateChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// The attribute names Medium (1), but the backing field starts at Low (0) unless something
        /// reads the attribute and applies it.
        /// </summary>
        [DefaultValue(VRGraphicsQuality.Medium)]
        public VRGraphicsQuality VRGraphicsQuality
        {
            get => _vrGraphicsQuality;
            set
            {
                if (value != _vrGraphicsQuality)
                {
                    _vrGraphicsQuality = value;
                    OnPropertyChanged(value);
                    OnVRGraphicsQualityChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Bitrate limits are floats with small attribute defaults, 0.17 here and 0.36 for VR. No
        /// clamping happens here, so any float is stored as given.
        /// </summary>
        [DefaultValue(0.17f)]
        public float DesktopBitrateLimit
        {
            get => _desktopBitrateLimit;
            set
            {
                // Floats are compared exactly. Setting 0.17f twice fires once, but NaN never
                // equals itself, so assigning NaN fires the notifications every time.
                if (value != _desktopBitrateLimit)
                {
                    _desktopBitrateLimit = value;
                    OnPropertyChanged(value);
                    OnDesktopBitrateLimitChanged(EventArgs.Empty);
                }
            }
        }

        [DefaultValue(0.36f)]
        public float VRBitrateLimit
        {
            get => _vrBitrateLimit;
            set
            {
                if (value != _vrBitrateLimit)
                {
                    _vrBitrateLimit = value;
                    OnPropertyChanged(value);
                    OnVRBitrateLimitChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Gamma's attribute default is 1.0, while the field starts at 0 until a value is assigned.
        /// </summary>
        [DefaultValue(1.0f)]
        public float Gamma
        {
            get => _gamma;
            set
            {
                if (value != _gamma)
                {
                    _gamma = value;
                    OnPropertyChanged(value);
                    OnGammaChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Every bool property with a DefaultValue of true starts as false in its field. The first
        /// assignment of true therefore counts as a change and raises the event.
        /// </summary>
        [DefaultValue(true)]
        public bool UseOptimalResolution
        {
            get => _useOptimalResolution;
            set
            {
                if (value != _useOptimalResolution)
                {
                    _useOptimalResolution = value;
                    OnPropertyChanged(value);
                    OnUseOptimalResolutionChanged(EventArgs.Empty);
                }
            }
        }

        [DefaultValue(true)]
        public bool EmulateGamepad
        {
            get => _emulateGamepad;
            set
            {
                if (value != _emulateGamepad)
                {
                    _emulateGamepad = value;
                    OnPropertyChanged(value);
                    OnEmulateGamepadChanged(EventArgs.Empty);
                }
            }
        }

        [DefaultValue(true)]
        public bool MicPassthrough
        {
            get => _micPassthrough;
            set
            {
                if (value != _micPassthrough)
                {
                    _micPassthrough = value;
                    OnPropertyChanged(value);
                    OnMicPassthroughChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// MicVolume is stored unclamped. Its attribute default is 0.85, and the field starts at 0.
        /// </summary>
        [DefaultValue(0.85f)]
        public float MicVolume
        {
            get => _micVolume;
            set
            {
                if (value != _micVolume)
                {
                    _micVolume = value;
                    OnPropertyChanged(value);
                    OnMicVolumeChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// This property and the three after it carry no DefaultValue attribute. Their fields start
        /// false, and only a change to true raises their events.
        /// </summary>
        public bool IncreaseVideoNominalRange
        {
            get => _increaseVideoNominalRange;
            set
            {
                if (value != _increaseVideoNominalRange)
                {
                    _increaseVideoNominalRange = value;
                    OnPropertyChanged(value);
                    OnIncreaseVideoNominalRangeChanged(EventArgs.Empty);
                }
            }
        }

        public bool ForwardTrackingData
        {
            get => _forwardTrackingData;
            set
            {
                if (value != _forwardTrackingData)
                {
                    _forwardTrackingData = value;
                    OnPropertyChanged(value);
                    OnForwardTrackingDataChanged(EventArgs.Empty);
                }
            }
        }

        public bool EmulateTrackers
        {
            get => _emulateTrackers;
            set
            {
                if (value != _emulateTrackers)
                {
                    _emulateTrackers = value;
                    OnPropertyChanged(value);
                    OnEmulateTrackersChanged(EventArgs.Empty);
                }
            }
        }

        public bool EmulateIndexControllers
        {
            get => _emulateIndexControllers;
            set
            {
                if (value != _emulateIndexControllers)
                {
                    _emulateIndexControllers = value;
                    OnPropertyChanged(value);
                    OnEmulateIndexControllersChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Supplies the MessageType the base uses for a full settings reload.
        /// </summary>
        protected override MessageType ReloadMessageType
        {
            get { return MessageType.UserSettingsReload; }
        }

        /// <summary>
        /// Supplies the MessageType the base uses when a single property changes.
        /// </summary>
        protected override MessageType PropertyChangeMessageType
        {
            get { return MessageType.UserSettingsPropertyChanged; }
        }

        /// <summary>
        /// Each On*Changed method is protected virtual so a subclass can add behavior or suppress
        /// the event. The null-conditional Invoke reads the delegate once, so it is a no-op with no
        /// subscribers.
        /// </summary>
        protected virtual void OnVRFramerateChanged(EventArgs e)
        {
            VRFramerateChanged?.Invoke(this, e);
        }

        protected virtual void OnVRGraphicsQualityChanged(EventArgs e)
        {
            VRGraphicsQualityChanged?.Invoke(this, e);
        }

        protected virtual void OnDesktopBitrateLimitChanged(EventArgs e)
        {
            DesktopBitrateLimitChanged?.Invoke(this, e);
        }

        protected virtual void OnVRBitrateLimitChanged(EventArgs e)
        {
            VRBitrateLimitChanged?.Invoke(this, e);
        }

        protected virtual void OnGammaChanged(EventArgs e)
        {
            GammaChanged?.Invoke(this, e);
        }

        protected virtual void OnUseOptimalResolutionChanged(EventArgs e)
        {
            UseOptimalResolutionChanged?.Invoke(this, e);
        }

        protected virtual void OnEmulateGamepadChanged(EventArgs e)
        {
            EmulateGamepadChanged?.Invoke(this, e);
        }

        protected virtual void OnMicPassthroughChanged(EventArgs e)
        {
            MicPassthroughChanged?.Invoke(this, e);
        }

        protected virtual void OnMicVolumeChanged(EventArgs e)
        {
            MicVolumeChanged?.Invoke(this, e);
        }

        protected virtual void OnSlicedEncodingChanged(EventArgs e)
        {
            SlicedEncodingChanged?.Invoke(this, e);
        }

        protected virtual void OnIncreaseVideoNominalRangeChanged(EventArgs e)
        {
            IncreaseVideoNominalRangeChanged?.Invoke(this, e);
        }

        protected virtual void OnForwardTrackingDataChanged(EventArgs e)
        {
            ForwardTrackingDataChanged?.Invoke(this, e);
        }

        protected virtual void OnEmulateTrackersChanged(EventArgs e)
        {
            EmulateTrackersChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Receives this instance as sender and the EventArgs passed by the setter, which is always
        /// EventArgs.Empty.
        /// </summary>
        protected virtual void OnEmulateIndexControllersChanged(EventArgs e)
        {
            EmulateIndexControllersChanged?.Invoke(this, e);
        }
    }
}
