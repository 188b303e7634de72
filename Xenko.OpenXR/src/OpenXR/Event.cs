/*
 * Event structures read out of the runtime's event queue. Every struct begins with Type and Next,
 * so an EventDataBuffer can be filled first, its Type checked, and its bytes then reinterpreted as
 * the matching event struct. Async results carry a RequestId and a Result, and session events
 * carry the session handle and a time.
 */
using System;
using System.Runtime.InteropServices;
using Xenko.Core.Mathematics;

namespace Xenko.OpenXR;

public struct EventDataBoundaryVisibilityChanged
{
    public StructureType Type;
    public nint Next;
    public BoundaryVisibility BoundaryVisibility;
}

/// <summary>
/// Large enough to hold any of the event structs in this namespace; read Type first and only then
/// reinterpret the buffer as the struct that Type names.
/// </summary>
public struct EventDataBuffer
{
    public StructureType Type;
    public nint Next;

    /// <summary>
    /// The 4000-byte inline payload after the header.
    /// </summary>
    public unsafe fixed byte EventData[4000];
}

public struct EventDataDynamicObjectSetTrackedClassesResult
{
    public StructureType Type;
    public nint Next;
    public nint Handle;
    /// <summary>
    /// Outcome of the asynchronous operation started on Handle; check it before using the handle.
    /// </summary>
    public Result Result;
}

public struct EventDataDynamicObjectTrackerCreateResult
{
    public StructureType Type;
    public nint Next;
    public nint Handle;
    public Result Result;
}

public struct EventDataPassthroughStateChangedFB
{
    public StructureType Type;
    public nint Next;
    public PassthroughStateChangedFlagsFB Flags;
}

public struct EventDataReferenceSpaceChangePending
{
    public StructureType Type;
    public nint Next;
    public nint Session;
    public ReferenceSpaceType ReferenceSpaceType;
    public long ChangeTime;
    /// <summary>
    /// Marshalled as a 4-byte integer rather than a 1-byte bool, so the fields after it keep their
    /// native offsets.
    /// </summary>
    [MarshalAs(UnmanagedType.Bool)]
    public bool PoseValid;
    /// <summary>
    /// Gives the new space's pose in the previous space, and is read only when PoseValid is true.
    /// </summary>
    public Pose PoseInPreviousSpace;
}

public struct EventDataSessionStateChanged
{
    public StructureType Type;
    public nint Next;
    public nint Session;
    public SessionState State;
    public long Time;
}

public struct EventDataSpaceDiscoveryComplete
{
    public StructureType Type;
    public nint Next;
    /// <summary>
    /// Connects this completion to the request that started it; the same RequestId arrives earlier
    /// in EventDataSpaceDiscoveryResultsAvailable.
    /// </summary>
    public nint RequestId;
    public Result Result;
}

public struct EventDataSpaceDiscoveryResultsAvailable
{
    public StructureType Type;
    public nint Next;
    public nint RequestId;
}

public struct EventDataSpaceSetStatusComplete
{
    public StructureType Type;
    public nint Next;
    public nint RequestId;
    public Result Result;
    public nint Space;
    public Guid Uuid;
    public SpaceComponentType ComponentType;
    public bool Enabled;
}

public struct EventDataSpacesEraseResult
{
    public StructureType Type;
    public nint Next;
    public nint RequestId;
    public Result Result;
    public nint Space;
    public Guid Uuid;
    public SpaceStorageLocation Location;
}

public struct EventDataSpacesSaveResult
{
    public StructureType Type;
    public nint Next;
    public nint RequestId;
    public Result Result;
}

public struct EventDataSpatialAnchorCreateComplete
{
    public StructureType Type;
    public nint Next;
    public nint RequestId;
    public Result Result;
    public nint Space;
    public Guid Uuid;
}

public struct EventDataUserPresenceChanged
{
    public StructureType Type;
    public nint Next;
    public nint Session;
    public bool IsUserPresent;
}
