/*
 * Holds streamer-side state shared with the headset. Each setter stores a new value, reports it
 * through the base class and, for the source and download members, then raises a local event. On
 * the streamer side, a dedicated contract resolver keeps the session members out of the settings
 * file; the headset side keeps the base class's serializer settings.
 */
using SmartAssembly.Attributes;
using System;
using System.ComponentModel;
using System.Reflection;
using CyveRel.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace CyveRel.Mobile
{
    /// <summary>
    /// The streamer's state that the headset sees and may change: what is streamed, whether the
    /// monitor can be switched, the keyboard layout and the state of a pasted-URL download.
    /// </summary>
    [DoNotPruneType, DoNotObfuscateType]
    public class SharedStreamerSettings : NetworkSettingsBase<SharedStreamerSettings>
    {
        /// <summary>
        /// The field target marks the event's backing delegate, so its handlers are not part of the
        /// serialized state.
        /// </summary>
        [field: NonSerialized]
        public event EventHandler<StreamingSourceChangedEventArgs> StreamingSourceChanged;

        [field: NonSerialized]
        public event EventHandler DownloadStateChanged;

        [field: NonSerialized]
        public event EventHandler DownloadProgressChanged;

        private StreamingSource _streamingSource;
        private bool _canSwitchMonitor;
        private string _inputLanguage;
        private DownloadState _downloadState;
        private double _downloadProgress;

        [DefaultValue(StreamingSource.Desktop)]
        public StreamingSource StreamingSource
        {
            get => _streamingSource;
            set
            {
                if (value != _streamingSource)
                {
                    // The previous source is kept so StreamingSourceChanged handlers can tell what
                    // was streamed before; the event fires after the change is reported.
                    var oldValue = _streamingSource;
                    _streamingSource = value;
                    OnPropertyChanged(value);
                    StreamingSourceChanged?.Invoke(this, new StreamingSourceChangedEventArgs(oldValue));
                }
            }
        }

        public bool CanSwitchMonitor
        {
            get => _canSwitchMonitor;
            set
            {
                if (value != _canSwitchMonitor)
                {
                    _canSwitchMonitor = value;
                    OnPropertyChanged(value);
                }
            }
        }

        /// <summary>
        /// CanSwitchMonitor and InputLanguage carry no [DefaultValue], so under the file settings
        /// false and null count as their defaults and are omitted.
        /// </summary>
        public string InputLanguage
        {
            get => _inputLanguage;
            set
            {
                if (value != _inputLanguage)
                {
                    _inputLanguage = value;
                    OnPropertyChanged(value);
                }
            }
        }

        [DefaultValue(DownloadState.None)]
        public DownloadState DownloadState
        {
            get => _downloadState;
            set
            {
                // Repeated reports of the same state, such as Downloading on every progress step,
                // raise DownloadStateChanged only once.
                if (value != _downloadState)
                {
                    _downloadState = value;
                    OnPropertyChanged(value);
                    DownloadStateChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// From 0 to 100.
        /// </summary>
        public double DownloadProgress
        {
            get => _downloadProgress;
            set
            {
                // Values are compared exactly, so any new percentage, e.g. 42.1 after 42.0,
                // reports again.
                if (value != _downloadProgress)
                {
                    _downloadProgress = value;
                    OnPropertyChanged(value);
                    DownloadProgressChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        protected override MessageType ReloadMessageType => MessageType.StreamerSettingsReload;

        protected override MessageType PropertyChangeMessageType => MessageType.StreamerSettingsPropertyChanged;

        /// <summary>
        /// What is streamed and the download's state and progress describe the running session: the
        /// streamer's settings file neither keeps nor restores them, so each run starts from their
        /// defaults (the headset still gets them, and a headset's reset still clears them).
        /// </summary>
        protected override JsonSerializerSettings GetSerializerSettings() => IsServer ? FileSerializerSettings : base.GetSerializerSettings();

        /// <summary>
        /// Ignore leaves properties at their default out of what is written, and Populate gives
        /// missing ones that default when reading; one instance serves all objects of this type.
        /// </summary>
        private static readonly JsonSerializerSettings FileSerializerSettings = new()
        {
            DefaultValueHandling = DefaultValueHandling.Ignore | DefaultValueHandling.IgnoreAndPopulate,
            ContractResolver = new SessionStateResolver(),
        };

        private sealed class SessionStateResolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                // Using |= keeps any ignore the base resolver already set; nameof ties the matched
                // names to the three session properties.
                property.Ignored |= property.PropertyName is nameof(StreamingSource) or nameof(DownloadState) or nameof(DownloadProgress);
                return property;
            }
        }
    }

    /// <summary>
    /// Carries the source streamed before the change; the new one is read from the settings object.
    /// </summary>
    public class StreamingSourceChangedEventArgs : EventArgs
    {
        public StreamingSourceChangedEventArgs(StreamingSource oldValue)
        {
            OldValue = oldValue;
        }

        public StreamingSource OldValue { get; }
    }
}
