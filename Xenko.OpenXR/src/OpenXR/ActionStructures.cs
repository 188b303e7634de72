/*
 * Interop structures and enums for OpenXR actions: creating a pose space from an action, tagging
 * what kind of value an action carries, and choosing which action sets a sync call updates. Field
 * order follows the native layouts.
 */
using System;
using Xenko.Core.Mathematics;

namespace Xenko.OpenXR;

public struct ActionSpaceCreateInfo
{
    public StructureType Type;
    public nint Next;
    /// <summary>
    /// Native action handle; with SubactionPath it picks whose pose the new space follows, and
    /// PoseInActionSpace offsets that pose.
    /// </summary>
    public nint Action;
    public nint SubactionPath;
    public Pose PoseInActionSpace;
}

public enum ActionType
{
    BooleanInput = 1,
    FloatInput = 2,
    Vector2fInput = 3,
    PoseInput = 4,
    VibrationOutput = 100,
}

public struct ActionsSyncInfo
{
    public StructureType Type;
    public nint Next;
    /// <summary>
    /// Number of ActiveActionSet entries stored at the ActiveActionSets address.
    /// </summary>
    public int CountActiveActionSets;
    public nint ActiveActionSets;
}

public struct ActiveActionSet
{
    public nint ActionSet;
    public nint SubactionPath;
}
