using System;
using System.Runtime.InteropServices;
using Xenko.Core.Mathematics;

namespace Xenko.OpenXR;

// OpenXR structs the binding passes to the runtime, laid out as the registry declares them: the type
// tag and the next pointer first, then the fields in order. Pointer fields are raw, so whatever
// they point to must stay pinned for the call.

[StructLayout(LayoutKind.Sequential)]
public struct InstanceCreateInfo
{
    public StructureType Type;
    public IntPtr Next;
    public ulong CreateFlags;
    public ApplicationInfo ApplicationInfo;
    public int EnabledApiLayerCount;
    public IntPtr EnabledApiLayerNames;
    public int EnabledExtensionCount;
    public IntPtr EnabledExtensionNames;
}

/// <summary>
/// Next carries the graphics binding of the session.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct SessionCreateInfo
{
    public StructureType Type;
    public IntPtr Next;
    public ulong CreateFlags;
    public long SystemId;
}

[StructLayout(LayoutKind.Sequential)]
public struct ReferenceSpaceCreateInfo
{
    public StructureType Type;
    public IntPtr Next;
    public ReferenceSpaceType ReferenceSpaceType;
    public Pose PoseInReferenceSpace;
}

[StructLayout(LayoutKind.Sequential)]
public struct SessionActionSetsAttachInfo
{
    public StructureType Type;
    public IntPtr Next;
    public int CountActionSets;
    public IntPtr ActionSets;
}

/// <summary>
/// SuggestedBindings points to CountSuggestedBindings ActionSuggestedBinding entries.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct InteractionProfileSuggestedBinding
{
    public StructureType Type;
    public IntPtr Next;
    public IntPtr InteractionProfile;
    public int CountSuggestedBindings;
    public IntPtr SuggestedBindings;
}

[StructLayout(LayoutKind.Sequential)]
public struct HapticActionInfo
{
    public StructureType Type;
    public IntPtr Next;
    public IntPtr Action;
    public IntPtr SubactionPath;
}

/// <summary>
/// Duration in nanoseconds; a frequency of zero lets the runtime choose.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct HapticVibration
{
    public StructureType Type;
    public IntPtr Next;
    public long Duration;
    public float Frequency;
    public float Amplitude;
}

[StructLayout(LayoutKind.Sequential)]
public struct Rect3Df
{
    public Vector3 Offset;
    public Vector3 Extent;
}

[StructLayout(LayoutKind.Sequential)]
public struct PerformanceMetricsStateMETA
{
    public StructureType Type;
    public IntPtr Next;
    public bool Enabled;
}

[StructLayout(LayoutKind.Sequential)]
public struct HandTrackerCreateInfoEXT
{
    public StructureType Type;
    public IntPtr Next;
    public Hand Hand;
    public int HandJointSet;
}

[StructLayout(LayoutKind.Sequential)]
public struct HandJointsLocateInfoEXT
{
    public StructureType Type;
    public IntPtr Next;
    public IntPtr Space;
    public long Time;
}

/// <summary>
/// JointLocations points to JointCount entries, indexed by HandJointEXT.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct HandJointLocationsEXT
{
    public StructureType Type;
    public IntPtr Next;
    public bool IsActive;
    public int JointCount;
    public unsafe HandJointLocationEXT* JointLocations;
}

/// <summary>
/// The hand mesh: each array is supplied by the caller with its capacity, and the runtime writes
/// the count it has.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct HandTrackingMeshFB
{
    public StructureType Type;
    public IntPtr Next;
    public int JointCapacityInput;
    public int JointCountOutput;
    public IntPtr JointBindPoses;
    public IntPtr JointRadii;
    public IntPtr JointParents;
    public int VertexCapacityInput;
    public int VertexCountOutput;
    public IntPtr VertexPositions;
    public IntPtr VertexNormals;
    public IntPtr VertexUVs;
    public IntPtr VertexBlendIndices;
    public IntPtr VertexBlendWeights;
    public int IndexCapacityInput;
    public int IndexCountOutput;
    public IntPtr Indices;
}

[StructLayout(LayoutKind.Sequential)]
public struct SpaceFilterBaseHeader
{
    public StructureType Type;
    public IntPtr Next;
}

[StructLayout(LayoutKind.Sequential)]
public struct SpaceQueryInfoBaseHeader
{
    public StructureType Type;
    public IntPtr Next;
}

[StructLayout(LayoutKind.Sequential)]
public struct SpaceQueryResult
{
    public IntPtr Space;
    public Guid Uuid;
}

[StructLayout(LayoutKind.Sequential)]
public struct SpaceDiscoveryResult
{
    public IntPtr Space;
    public Guid Uuid;
}

/// <summary>
/// An anchor the session knows, with what it has been told of it.
/// </summary>
public struct SpatialAnchor
{
    public Guid Uuid;
    public IntPtr Space;
    public bool Localised;
    public bool Persistent;
}

/// <summary>
/// A controller's buttons, touches and analog values as GetControllerInputState reports them.
/// </summary>
public struct InputStateTouch
{
    public Button Buttons;
    public Touch Touches;
    public float IndexTrigger;
    public float GripTrigger;
    public Vector2 Joystick;
}
