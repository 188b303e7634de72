/*
 * Body-tracking enums and structures for two joint layouts. BodyJoint has 70 joints (0 to 69) and
 * BodyJointBD has 24 (0 to 23), and each has its own joint-set enum. Locate-info structs carry the
 * space and the time to sample at. Skeleton entries pair each joint with its parent and a pose.
 * The calibration and fidelity enums give tracker state and quality values.
 */
using System;
using Xenko.Core.Mathematics;

namespace Xenko.OpenXR;

public enum BodyJoint
{
    /// <summary>
    /// Joints are numbered in one run from the root, then the spine and head, arms, left hand and
    /// right hand, so a joint value can index a 70-entry array directly.
    /// </summary>
    BodyJointRoot = 0,
    BodyJointHips = 1,
    BodyJointSpineLower = 2,
    BodyJointSpineMiddle = 3,
    BodyJointSpineUpper = 4,
    BodyJointChest = 5,
    BodyJointNeck = 6,
    BodyJointHead = 7,
    BodyJointLeftShoulder = 8,
    BodyJointLeftScapula = 9,
    BodyJointLeftArmUpper = 10,
    BodyJointLeftArmLower = 11,
    BodyJointLeftHandWristTwist = 12,
    BodyJointRightShoulder = 13,
    BodyJointRightScapula = 14,
    BodyJointRightArmUpper = 15,
    BodyJointRightArmLower = 16,
    BodyJointRightHandWristTwist = 17,
    BodyJointLeftHandPalm = 18,
    BodyJointLeftHandWrist = 19,
    BodyJointLeftHandThumbMetacarpal = 20,
    BodyJointLeftHandThumbProximal = 21,
    BodyJointLeftHandThumbDistal = 22,
    BodyJointLeftHandThumbTip = 23,
    BodyJointLeftHandIndexMetacarpal = 24,
    BodyJointLeftHandIndexProximal = 25,
    BodyJointLeftHandIndexIntermediate = 26,
    BodyJointLeftHandIndexDistal = 27,
    BodyJointLeftHandIndexTip = 28,
    BodyJointLeftHandMiddleMetacarpal = 29,
    BodyJointLeftHandMiddleProximal = 30,
    BodyJointLeftHandMiddleIntermediate = 31,
    BodyJointLeftHandMiddleDistal = 32,
    BodyJointLeftHandMiddleTip = 33,
    BodyJointLeftHandRingMetacarpal = 34,
    BodyJointLeftHandRingProximal = 35,
    BodyJointLeftHandRingIntermediate = 36,
    BodyJointLeftHandRingDistal = 37,
    BodyJointLeftHandRingTip = 38,
    BodyJointLeftHandLittleMetacarpal = 39,
    BodyJointLeftHandLittleProximal = 40,
    BodyJointLeftHandLittleIntermediate = 41,
    BodyJointLeftHandLittleDistal = 42,
    BodyJointLeftHandLittleTip = 43,
    BodyJointRightHandPalm = 44,
    BodyJointRightHandWrist = 45,
    BodyJointRightHandThumbMetacarpal = 46,
    BodyJointRightHandThumbProximal = 47,
    BodyJointRightHandThumbDistal = 48,
    BodyJointRightHandThumbTip = 49,
    BodyJointRightHandIndexMetacarpal = 50,
    BodyJointRightHandIndexProximal = 51,
    BodyJointRightHandIndexIntermediate = 52,
    BodyJointRightHandIndexDistal = 53,
    BodyJointRightHandIndexTip = 54,
    BodyJointRightHandMiddleMetacarpal = 55,
    BodyJointRightHandMiddleProximal = 56,
    BodyJointRightHandMiddleIntermediate = 57,
    BodyJointRightHandMiddleDistal = 58,
    BodyJointRightHandMiddleTip = 59,
    BodyJointRightHandRingMetacarpal = 60,
    BodyJointRightHandRingProximal = 61,
    BodyJointRightHandRingIntermediate = 62,
    BodyJointRightHandRingDistal = 63,
    BodyJointRightHandRingTip = 64,
    BodyJointRightHandLittleMetacarpal = 65,
    BodyJointRightHandLittleProximal = 66,
    BodyJointRightHandLittleIntermediate = 67,
    BodyJointRightHandLittleDistal = 68,
    BodyJointRightHandLittleTip = 69,
    /// <summary>
    /// Equals the number of real joints (0 through 69), so it works as an array length and as an
    /// exclusive loop bound, not as a joint.
    /// </summary>
    BodyJointCount = 70,
    /// <summary>
    /// Marks the absence of a joint; it is negative so it can never collide with a valid array
    /// index.
    /// </summary>
    BodyJointNone = -1,
    /// <summary>
    /// This is int.MaxValue, the largest value this int-backed enum can hold, and is not a joint.
    /// </summary>
    BodyJointMaxEnum = 0x7FFFFFFF,
}

/// <summary>
/// Second joint layout with 24 joints, numbered separately from BodyJoint; values from one enum
/// must not be used as indexes into arrays sized for the other.
/// </summary>
public enum BodyJointBD
{
    Pelvis = 0,
    LeftHip = 1,
    RightHip = 2,
    Spine1 = 3,
    LeftKnee = 4,
    RightKnee = 5,
    Spine2 = 6,
    LeftAnkle = 7,
    RightAnkle = 8,
    Spine3 = 9,
    LeftFoot = 10,
    RightFoot = 11,
    Neck = 12,
    LeftCollar = 13,
    RightCollar = 14,
    Head = 15,
    LeftShoulder = 16,
    RightShoulder = 17,
    LeftElbow = 18,
    RightElbow = 19,
    LeftWrist = 20,
    RightWrist = 21,
    LeftHand = 22,
    RightHand = 23,
    /// <summary>
    /// Negative sentinel for no joint, kept apart from the 0 to 23 range so that Count (24) still
    /// gives the array length.
    /// </summary>
    NoneRole = -1,
    Count = 24,
}

public enum BodyJointSet
{
    Default = 0,
    /// <summary>
    /// Values must match the native constants exactly, because the runtime compares them without
    /// any translation.
    /// </summary>
    FullBodyMeta = 1000274000,
}

public enum BodyJointSetBD
{
    Default = 0,
    BodyStarWithoutArm = 1,
    BodyFullStar = 2,
}

/// <summary>
/// Field layout is identical to BodyJointsLocateInfoFB; only the StructureType value written into
/// Type tells the runtime which one it has been given.
/// </summary>
public struct BodyJointsLocateInfo
{
    public StructureType Type;
    public nint Next;
    public nint Space;
    /// <summary>
    /// Time of the sample, in the same 64-bit time units as the other Time fields in this
    /// namespace.
    /// </summary>
    public long Time;
}

public struct BodyJointsLocateInfoFB
{
    public StructureType Type;
    public nint Next;
    public nint Space;
    public long Time;
}

/// <summary>
/// Joint and ParentJoint are plain ints rather than enum values, so their meaning depends on which
/// joint set produced the skeleton.
/// </summary>
public struct BodySkeletonJointFB
{
    public int Joint;
    public int ParentJoint;
    public Pose Pose;
}

/// <summary>
/// Tracker calibration status, numbered from one: Valid, Calibrating or Invalid.
/// </summary>
public enum BodyTrackingCalibrationState
{
    Valid = 1,
    Calibrating = 2,
    Invalid = 3,
}

/// <summary>
/// Requested tracking quality, numbered from one: Low or High.
/// </summary>
public enum BodyTrackingFidelity
{
    Low = 1,
    High = 2,
}
