/*
 * Holds per-frame metadata for streamed frames, plus an audio event argument type with no data.
 * FrameMetadata is a plain struct laid out for marshaling, so its flags are pinned to one byte
 * each. Both constructors assign every field, and anything not passed in starts at zero or its
 * default.
 */
using System;
using System.CodeDom;
using System.Runtime.InteropServices;
using Xenko.Core.Mathematics;

namespace CyveRel.Net
{
    public struct FrameMetadata
    {
        public long TimestampUs;
        public int FrameIndex;
        public StreamingSource Source;
        /// <summary>
        /// I1 marshals each bool as a single byte instead of the default four-byte form, which
        /// keeps the marshaled layout compact.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)] public bool IsSyncFrame;
        [MarshalAs(UnmanagedType.I1)] public bool IsHDR;
        public float FrameTime;
        public float GameTime;
        public float EncodeTime;
        public Interfaces.RenderPose RenderPose;
        public Interfaces.HapticVibration LeftVibration;
        public Interfaces.HapticVibration RightVibration;
        public Size2 RenderResolution;
        public int DataSize;
        /// <summary>
        /// For frames tracked by index: both flags start false and DataSize starts at 0.
        /// </summary>
        public FrameMetadata(long timestampUs, int frameIndex, StreamingSource source)
        {
            TimestampUs = timestampUs;
            FrameIndex = frameIndex;
            Source = source;
            IsSyncFrame = false;
            IsHDR = false;
            FrameTime = 0;
            GameTime = 0;
            EncodeTime = 0;
            RenderPose = new Interfaces.RenderPose();
            LeftVibration = new Interfaces.HapticVibration();
            RightVibration = new Interfaces.HapticVibration();
            RenderResolution = new Size2();
            DataSize = 0;
        }
        /// <summary>
        /// For frames described by their sync flag, HDR flag and payload size; FrameIndex stays 0
        /// here.
        /// </summary>
        public FrameMetadata(long timestampUs, StreamingSource source, bool isSyncFrame, bool isHDR, int dataSize)
        {
            TimestampUs = timestampUs;
            FrameIndex = 0;
            Source = source;
            IsSyncFrame = isSyncFrame;
            IsHDR = isHDR;
            FrameTime = 0;
            GameTime = 0;
            EncodeTime = 0;
            RenderPose = new Interfaces.RenderPose();
            LeftVibration = new Interfaces.HapticVibration();
            RightVibration = new Interfaces.HapticVibration();
            RenderResolution = new Size2();
            DataSize = dataSize;
        }
    }

    /// <summary>
    /// Carries no data.
    /// </summary>
    public class AudioSampleEventArgs : EventArgs
    {
        public AudioSampleEventArgs()
        {
        }
    }
}
