/*
 * Keeps the headset's model and its video's paused state; each setter reports a real change
 * through the base class, which uses the two message types below for this object.
 */
using SmartAssembly.Attributes;
using System;
using System.ComponentModel;
using Xenko.VR;
using CyveRel.Net;

namespace CyveRel.Mobile
{
    /// <summary>
    /// The headset's state that the streamer reads: its model and whether the playing video is
    /// paused.
    /// </summary>
    [DoNotPruneType, DoNotObfuscateType]
    public class SharedMobileSettings : NetworkSettingsBase<SharedMobileSettings>
    {
        private HmdType _hmdType = HmdType.Unknown;
        private bool _isVideoPaused;

        /// <summary>
        /// Matches the field's initial value, so the declared default and the starting state agree.
        /// </summary>
        [DefaultValue(HmdType.Unknown)]
        public HmdType HmdType
        {
            get => _hmdType;
            set
            {
                // Assigning the value already held reports nothing.
                if (value != _hmdType)
                {
                    _hmdType = value;
                    OnPropertyChanged(value);
                }
            }
        }

        public bool IsVideoPaused
        {
            get => _isVideoPaused;
            set
            {
                // Same check: an unchanged pause state sends no change.
                if (value != _isVideoPaused)
                {
                    _isVideoPaused = value;
                    OnPropertyChanged(value);
                }
            }
        }

        protected override MessageType ReloadMessageType => MessageType.MobileSettingsReload;

        protected override MessageType PropertyChangeMessageType => MessageType.MobileSettingsPropertyChanged;
    }
}
