/*
 * Face tracking structures in two versions. The info structs give the time to sample. The weights
 * structs hold pointer and count pairs for expression weights and confidences, plus a status and
 * the sample time. The second version adds the data source that produced the weights.
 */
using System;
using System.Runtime.InteropServices;
using Xenko.Core.Mathematics;

namespace Xenko.OpenXR;

public enum FaceConfidence
{
    ConfidenceLowerFace = 0,
    ConfidenceUpperFace = 1,
}

public struct FaceExpressionInfo
{
    public StructureType Type;
    public nint Next;
    public long Time;
}

public struct FaceExpressionInfo2
{
    public StructureType Type;
    public nint Next;
    public long Time;
}

public enum FaceExpressionSet
{
    Default = 0,
}

public enum FaceExpressionSet2
{
    Default = 0,
}

public struct FaceExpressionStatus
{
    /// <summary>
    /// Both bools are marshalled as 4-byte integers, so the status is 8 bytes wide inside the
    /// weights structs.
    /// </summary>
    [MarshalAs(UnmanagedType.Bool)]
    public bool IsValid;
    [MarshalAs(UnmanagedType.Bool)]
    public bool IsEyeFollowingBlendshapesValid;
}

public struct FaceExpressionWeights
{
    public StructureType Type;
    public nint Next;
    public int WeightCount;
    /// <summary>
    /// Points at caller-owned memory that must hold at least WeightCount floats and stay fixed
    /// while the runtime writes into it; Confidences works the same way with ConfidenceCount.
    /// </summary>
    public unsafe float* Weights;
    public int ConfidenceCount;
    public unsafe float* Confidences;
    public FaceExpressionStatus Status;
    public long Time;
}

public struct FaceExpressionWeights2
{
    public StructureType Type;
    public nint Next;
    public int WeightCount;
    public unsafe float* Weights;
    public int ConfidenceCount;
    public unsafe float* Confidences;
    public FaceExpressionStatus Status;
    /// <summary>
    /// This field comes before Time, so the two weights structs differ in layout and cannot be read
    /// through each other.
    /// </summary>
    public FaceTrackingDataSource2 DataSource;
    public long Time;
}

public enum FaceTrackingDataSource2
{
    Visual = 0,
    Audio = 1,
}

public enum FaceTrackingState
{
    Paused = 0,
    Stopped = 1,
    Tracking = 2
}
