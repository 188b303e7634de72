/*
 * Declares the value types and enums that describe swapchains, system properties, views, tracking
 * and touch state. Structs keep the default sequential layout, so their field order fixes their
 * memory layout and must not be rearranged. Several structs open with a Type and Next pair, and
 * most enums are bit flags whose members combine with |.
 */
using System;

using Xenko.Core.Mathematics;

namespace Xenko.OpenXR
{
    /// <summary>
    /// Type names the record, and Next points to a chained structure, or is IntPtr.Zero when none
    /// follows.
    /// </summary>
    public struct SwapChainImageBaseHeader
    {
        public StructureType Type;
        public IntPtr Next;
    }

    public struct SwapChainStateBaseHeaderFB
    {
        public StructureType Type;
        public IntPtr Next;
    }

    public struct SwapChainSubImage
    {
        public IntPtr SwapChain;
        public Rectangle ImageRect;
        public int ImageArrayIndex;
    }

    [Flags]
    public enum SwapchainCreateFlags : ulong
    {
        ProtectedContent = 0x00000001,

        StaticImage = 0x00000002
    }

    /// <summary>
    /// Each member is one bit, so ColorAttachment | Sampled gives 0x21.
    /// </summary>
    [Flags]
    public enum SwapchainUsageFlags : ulong
    {
        ColorAttachment = 0x00000001,

        DepthStencilAttachment = 0x00000002,

        UnorderedAccess = 0x00000004,

        TransferSrc = 0x00000008, 

        TransferDst = 0x00000010,

        Sampled = 0x00000020,

        MutableFormat = 0x00000040,

        /// <summary>
        /// InputAttachment is bit 0x80, not the next free bit after MutableFormat.
        /// </summary>
        InputAttachment = 0x00000080
    }

    public struct SystemBoundaryVisibilityProperties
    {
        public StructureType Type;
        public IntPtr Next;

        public bool SupportsBoundaryVisibility;
    }

    public struct SystemGraphicsProperties
    {
        public int MaxSwapChainImageHeight;
        public int MaxSwapChainImageWidth;
        public int MaxLayerCount;
    }

    public struct SystemTrackingProperties
    {
        public bool OrientationTracking;
        public bool PositionTracking;
    }

    /// <summary>
    /// Bit 0x80 is unused here: IndexTrigger is 0x40 and ThumbUp is 0x100.
    /// </summary>
    [Flags]
    public enum Touch : int
    {
        None = 0,
        A = 0x00000001,
        B = 0x00000002,
        X = 0x00000004,
        Y = 0x00000008,
        TrackPad = 0x00000010,
        Joystick = 0x00000020,
        IndexTrigger = 0x00000040,
        ThumbUp = 0x00000100,
        IndexPointing = 0x00000200,
        /// <summary>
        /// BaseState is 0x200 | 0x100 = 0x300, so HasFlag(BaseState) is true only when both bits
        /// are set.
        /// </summary>
        BaseState = IndexPointing | ThumbUp,
        LThumb = 0x00000400,
        RThumb = 0x00000800,
        ThumbRest = 0x00001000,
        LThumbRest = 0x00002000,
        RThumbRest = 0x00004000
    }

    public struct Tracking
    {
        public SpaceLocationFlags LocationFlags;
        public RigidBodyPoseF HeadPose;
    }

    [Flags]
    public enum TriangleMeshFlagsFB : long
    {
        None = 0,
        Mutable = 0x00000001,
    }

    /// <summary>
    /// Four 16-bit signed components, 8 bytes in total.
    /// </summary>
    public struct Vector4S
    {
        public short X;
        public short Y;
        public short Z;
        public short W;
    }

    public struct View
    {
        public StructureType Type;
        public IntPtr Next;
        public Pose Pose;
        public FovF Fov;
    }

    [Flags]
    public enum ViewConfigurationType : ulong
    {
        PrimaryMono = 0x00000001,

        PrimaryStereo = 0x00000002,

        PrimaryQuadVarjo = 1000037000,

        SecondaryMonoFirstPersonObserverMSFT = 1000054000
    }

    /// <summary>
    /// All four bits together give 0xF; the Valid and Tracked bits are separate, so each can appear
    /// without the other.
    /// </summary>
    [Flags]
    public enum ViewStateFlags : ulong
    {
        OrientationValid = 0x00000001,

        PositionValid = 0x00000002,

        OrientationTracked = 0x00000004,

        PositionTracked = 0x00000008,
    }

    /// <summary>
    /// Unknown is 0, so a zero-initialized field of this type reads as Unknown.
    /// </summary>
    public enum WindingOrderFB : int
    {
        Unknown = 0,

        Clockwise = 1,

        CounterClockwise = 2
    }
}
