/*
 * Eye tracking structures: per-eye state and pose, gaze poses with a validity flag and a
 * confidence value, the space and time a gaze query uses, and an eye index and creation info.
 */
using System;
using System.Runtime.InteropServices;
using Xenko.Core.Mathematics;

namespace Xenko.OpenXR;

public struct Eye
{
    public EyeState EyeState;
    public Pose EyePose;
}

public struct EyeGaze
{
    /// <summary>
    /// Marshalled as a 4-byte integer; GazePose and GazeConfidence should be read only when this is
    /// true.
    /// </summary>
    [MarshalAs(UnmanagedType.Bool)]
    public bool IsValid;
    public Pose GazePose;
    public float GazeConfidence;
}

public struct EyeGazesInfo
{
    public StructureType Type;
    public nint Next;
    public nint BaseSpace;
    public long Time;
}

public enum EyeIndex
{
    Left = 0,
    Right = 1
}

/// <summary>
/// Bit flags, so a state can combine values; Invalid is zero, meaning neither Gazing nor Shut is
/// set.
/// </summary>
[Flags]
public enum EyeState
{
    Invalid = 0,
    Gazing = 0x00000001,
    Shut = 0x00000002,
}

public struct EyeTrackerCreateInfo
{
    public StructureType Type;
    public nint Next;
}
