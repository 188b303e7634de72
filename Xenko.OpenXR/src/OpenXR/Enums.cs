using System;

namespace Xenko.OpenXR
{
    // The OpenXR enums and flags the binding uses, with the registry's values. Flag types are 64-bit,
    // as XrFlags64 is; members are the ones the code names.

    public enum SessionState
    {
        Unknown = 0,
        Idle = 1,
        Ready = 2,
        Synchronized = 3,
        Visible = 4,
        Focused = 5,
        Stopping = 6,
        LossPending = 7,
        Exiting = 8,
    }

    public enum ReferenceSpaceType
    {
        View = 1,
        Local = 2,
        Stage = 3,
    }

    /// <summary>
    /// The tracking features a system reports through GetSystemProperties.
    /// </summary>
    [Flags]
    public enum Features
    {
        None = 0,
        HandTracking = 1 << 0,
        FaceTracking = 1 << 1,
        EyeTracking = 1 << 2,
        BodyTracking = 1 << 3,
        FullBodyTracking = 1 << 4,
        BodyTrackingCalibration = 1 << 5,
        BodyTrackingFidelity = 1 << 6,
        SpaceDiscovery = 1 << 7,
        KeyboardTracking = 1 << 8,
        PassthroughLayer = 1 << 9,
    }

    public enum PerfSettingsLevel
    {
        PowerSaving = 0,
        SustainedLow = 25,
        SustainedHigh = 50,
        Boost = 75,
    }

    public enum PerfSettingsDomain
    {
        Cpu = 1,
        Gpu = 2,
    }

    [Flags]
    public enum SpaceLocationFlags : ulong
    {
        OrientationValid = 1 << 0,
        PositionValid = 1 << 1,
    }

    [Flags]
    public enum SpaceVelocityFlags : ulong
    {
    }

    /// <summary>
    /// XrSpaceComponentTypeFB; DynamicObjectData is a vendor value the stand-in runtime uses too.
    /// </summary>
    public enum SpaceComponentType : int
    {
        Locatable = 0,
        Storable = 1,
        Bounded3D = 4,
        DynamicObjectData = 1000990100,
    }

    public enum SpaceStorageLocation
    {
        Local = 1,
    }

    public enum SpaceQueryAction
    {
        Load = 0,
    }

    [Flags]
    public enum PassthroughFlagsFB : ulong
    {
        IsRunningAtCreation = 1 << 0,
    }

    [Flags]
    public enum PassthroughStateChangedFlagsFB : ulong
    {
    }

    public enum PassthroughLayerPurposeFB
    {
        Reconstruction = 0,
        Projected = 1,
        TrackedKeyboardHands = 1000203001,
    }

    [Flags]
    public enum HandTrackingAimFlagsFB : ulong
    {
        PointerPoseValid = 1 << 1,
        IndexPinching = 1 << 2,
        MiddlePinching = 1 << 3,
        RingPinching = 1 << 4,
        LittlePinching = 1 << 5,
        SystemGestureProcessing = 1 << 6,
        DominantHand = 1 << 7,
        MenuPressed = 1 << 8,
    }

    /// <summary>
    /// XrHandJointEXT; the binding refers to the joints by their extension names.
    /// </summary>
    public enum HandJointEXT
    {
        HandJointPalmExt = 0,
        HandJointThumbProximalExt = 3,
        HandJointThumbDistalExt = 4,
        HandJointIndexProximalExt = 7,
        HandJointIndexIntermediateExt = 8,
        HandJointIndexDistalExt = 9,
        HandJointMiddleProximalExt = 12,
        HandJointMiddleIntermediateExt = 13,
        HandJointMiddleDistalExt = 14,
        HandJointRingProximalExt = 17,
        HandJointRingIntermediateExt = 18,
        HandJointRingDistalExt = 19,
        HandJointLittleProximalExt = 22,
        HandJointLittleIntermediateExt = 23,
        HandJointLittleDistalExt = 24,
    }

    /// <summary>
    /// A joint of XrHandJointEXT as the hand capsules carry it.
    /// </summary>
    public enum HandJoint
    {
    }

    public enum HandTrackingDataSource : int
    {
    }

    /// <summary>
    /// A vendor enum the registry does not publish; the stand-in runtime uses the same values.
    /// </summary>
    public enum HandTrackingWideMotionModeMETA
    {
        HighFidelity = 0,
    }

    [Flags]
    public enum KeyboardTrackingFlags : ulong
    {
    }

    [Flags]
    public enum KeyboardTrackingQueryFlags : ulong
    {
    }

    [Flags]
    public enum RenderModelFlagsFB : ulong
    {
    }

    [Flags]
    public enum SemanticLabelsSupportFlags : ulong
    {
    }

    [Flags]
    public enum PerformanceMetricsCounterFlagsMETA : ulong
    {
    }

    public enum PerformanceMetricsCounterUnitMETA : int
    {
    }

    /// <summary>
    /// The hand's gestures as the binding reports them in InputStateHand.
    /// </summary>
    [Flags]
    public enum InputStateHandStatus
    {
        IndexPinching = 1 << 0,
        MiddlePinching = 1 << 1,
        RingPinching = 1 << 2,
        PinkyPinching = 1 << 3,
        SystemGestureProcessing = 1 << 4,
        MenuPressed = 1 << 5,
        PointerValid = 1 << 6,
        DominantHand = 1 << 7,
        TriggerPressing = 1 << 8,
        GripPressing = 1 << 9,
        ThumbPinching = 1 << 10,
        ThumbResting = 1 << 11,
    }
}
