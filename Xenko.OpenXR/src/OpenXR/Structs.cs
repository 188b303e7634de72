/*
 * Declares managed mirrors of OpenXR structures passed to and from the native runtime, plus two
 * helper value types. Most structs begin with a StructureType Type and an IntPtr Next, so the
 * runtime can identify each one and follow extension chains. The filter and query-info structs
 * instead embed a base header first, so a pointer to them can be used as a header pointer. Each
 * static Default sets only Type and leaves every other field zero. Reading a static struct field
 * yields a copy, so callers fill that copy before passing it on, while SystemGetInfo and
 * ViewLocateInfo use constructors for the same job. Tracking2 holds per-eye view data and derives
 * eye separation, and XrVersion packs a version into one 64-bit value.
 */
namespace Xenko.OpenXR;

using System;
using Xenko.Core.Mathematics;
using System.Runtime.InteropServices;

public struct SpaceDiscoveryResults
{
    public StructureType Type;
    public IntPtr Next;
    /// <summary>
    /// Caller sets ResultsCapacityInput to the length of the Results buffer and the runtime writes
    /// the count it has into ResultsCapacityOutput; in the OpenXR two-call pattern an input of zero
    /// only reports the needed count, so a second call can follow with a buffer of that size.
    /// </summary>
    public int ResultsCapacityInput;
    public int ResultsCapacityOutput;
    /// <summary>
    /// Results must point to at least ResultsCapacityInput elements and stay pinned while the
    /// native call writes into it.
    /// </summary>
    public unsafe SpaceDiscoveryResult* Results;

    public readonly static SpaceDiscoveryResults Default = new SpaceDiscoveryResults
    {
        Type = StructureType.SpaceDiscoveryResults
    };
}

public struct SpaceFilterComponent
{
    /// <summary>
    /// Header comes first so a pointer to this struct can be passed as SpaceFilterBaseHeader*, and
    /// the Type stored in it is what tells the runtime which filter kind it is reading.
    /// </summary>
    public SpaceFilterBaseHeader Header;
    public SpaceComponentType ComponentType;

    public readonly static SpaceFilterComponent Default = new SpaceFilterComponent
    {
        Header = new SpaceFilterBaseHeader
        {
            Type = StructureType.SpaceFilterComponent
        }
    };
}

public struct SpaceFilterUuid
{
    public SpaceFilterBaseHeader Header;
    /// <summary>
    /// UuidCount is the number of Guid entries at Uuids; the memory behind the pointer must stay
    /// fixed until the call that reads the filter returns.
    /// </summary>
    public int UuidCount;
    public unsafe System.Guid* Uuids;

    public readonly static SpaceFilterUuid Default = new SpaceFilterUuid
    {
        Header = new SpaceFilterBaseHeader
        {
            Type = StructureType.SpaceFilterUUID
        }
    };
}

public struct SpaceLocation
{
    public StructureType Type;
    public IntPtr Next;
    /// <summary>
    /// LocationFlags reports which parts of Pose the runtime filled as valid or tracked, so a
    /// position or orientation without its matching flag should not be relied on.
    /// </summary>
    public SpaceLocationFlags LocationFlags;
    public Pose Pose;

    public readonly static SpaceLocation Default = new SpaceLocation
    {
        Type = StructureType.SpaceLocation
    };
}

/// <summary>
/// Filter and ExcludeFilter point to any header-first filter struct, such as SpaceFilterUuid or
/// SpaceFilterComponent. The pointed-to struct must stay pinned until the call returns.
/// </summary>
public struct SpaceQueryInfo
{
    public SpaceQueryInfoBaseHeader Header;
    public SpaceQueryAction Action;
    /// <summary>
    /// MaxResultCount caps how many results the query may return, and Timeout is an OpenXR duration
    /// in nanoseconds.
    /// </summary>
    public int MaxResultCount;
    public long Timeout;
    public unsafe SpaceFilterBaseHeader* Filter;
    public unsafe SpaceFilterBaseHeader* ExcludeFilter;

    public readonly static SpaceQueryInfo Default = new SpaceQueryInfo
    {
        Header = new SpaceQueryInfoBaseHeader
        {
            Type = StructureType.SpaceQueryInfo
        }
    };
}

public struct SpaceQueryResults
{
    public StructureType Type;
    public IntPtr Next;
    /// <summary>
    /// Same capacity handshake as SpaceDiscoveryResults: Input is the size of the Results buffer,
    /// Output is the count the runtime reports.
    /// </summary>
    public int ResultsCapacityInput;
    public int ResultsCapacityOutput;
    public unsafe SpaceQueryResult* Results;

    public readonly static SpaceQueryResults Default = new SpaceQueryResults
    {
        Type = StructureType.SpaceQueryResults
    };
}

public struct SpacesEraseInfo
{
    public StructureType Type;
    public IntPtr Next;
    /// <summary>
    /// Spaces holds SpaceCount native handles and Uuids holds UuidCount ids; Default leaves both
    /// counts zero and both pointers null, so a caller fills whichever list it uses.
    /// </summary>
    public int SpaceCount;
    public unsafe IntPtr* Spaces;
    public int UuidCount;
    public unsafe System.Guid* Uuids;

    public readonly static SpacesEraseInfo Default = new SpacesEraseInfo
    {
        Type = StructureType.SpacesEraseInfo
    };
}

public struct SpacesSaveInfo
{
    public StructureType Type;
    public IntPtr Next;
    public long SpaceCount;
    /// <summary>
    /// Spaces points to SpaceCount native space handles stored as IntPtr, and that array must stay
    /// pinned while the save call runs.
    /// </summary>
    public unsafe IntPtr* Spaces;

    public readonly static SpacesSaveInfo Default = new SpacesSaveInfo
    {
        Type = StructureType.SpacesSaveInfo
    };
}

public struct SpaceStorageLocationFilterInfo
{
    public SpaceFilterBaseHeader Header;
    public SpaceStorageLocation Location;

    public readonly static SpaceStorageLocationFilterInfo Default = new SpaceStorageLocationFilterInfo
    {
        Header = new SpaceFilterBaseHeader
        {
            Type = StructureType.SpaceStorageLocationFilterInfo
        }
    };
}

public struct SpaceVelocity
{
    public StructureType Type;
    public IntPtr Next;
    /// <summary>
    /// VelocityFlags tells which of LinearVelocity and AngularVelocity hold valid data.
    /// </summary>
    public SpaceVelocityFlags VelocityFlags;
    public Vector3 LinearVelocity;
    public Vector3 AngularVelocity;

    public readonly static SpaceVelocity Default = new SpaceVelocity
    {
        Type = StructureType.SpaceVelocity
    };
}

public struct SpatialAnchorCreateInfo
{
    public StructureType Type;
    public IntPtr Next;
    /// <summary>
    /// Space is the native handle of the space in which PoseInSpace is expressed, and Time is the
    /// moment that pose refers to.
    /// </summary>
    public IntPtr Space;
    public Pose PoseInSpace;
    public long Time;

    public readonly static SpatialAnchorCreateInfo Default = new SpatialAnchorCreateInfo
    {
        Type = StructureType.SpatialAnchorCreateInfo
    };
}

public struct SwapChainImageAcquireInfo
{
    public StructureType Type;
    public IntPtr Next;
    
    public readonly static SwapChainImageAcquireInfo Default = new SwapChainImageAcquireInfo
    {
        Type = StructureType.SwapChainImageAcquireInfo
    };
}

public struct SwapChainImageOpenGLESKHR
{
    public StructureType Type;
    public IntPtr Next;
    /// <summary>
    /// Image holds the OpenGL ES texture name of one swapchain image, written by the runtime when
    /// images are enumerated into an array of these.
    /// </summary>
    public int Image;

    public readonly static SwapChainImageOpenGLESKHR Default = new SwapChainImageOpenGLESKHR
    {
        Type = StructureType.SwapChainImageOpenGLESKHR
    };
}

public struct SwapChainImageReleaseInfo
{
    public StructureType Type;
    public IntPtr Next;

    /// <summary>
    /// Unlike most Defaults here this field is not readonly, so assigning to it changes the
    /// template that every later reader copies; the two SystemDynamicObject Defaults below share
    /// this.
    /// </summary>
    public static SwapChainImageReleaseInfo Default = new SwapChainImageReleaseInfo
    {
        Type = StructureType.SwapChainImageReleaseInfo
    };
}

public struct SwapChainImageWaitInfo
{
    public StructureType Type;
    public IntPtr Next;
    /// <summary>
    /// Duration is in nanoseconds. One second is 10,000,000 ticks of 100 ns, and multiplying by 100
    /// gives 1,000,000,000, so the default wait lasts one second.
    /// </summary>
    public long Duration;

    public static SwapChainImageWaitInfo Default = new SwapChainImageWaitInfo
    {
        Type = StructureType.SwapChainImageWaitInfo,
        Duration = System.TimeSpan.FromSeconds(1).Ticks * 100
    };
}

public struct SwapchainStateSamplerOpenGLESFB
{
    public StructureType Type;
    public IntPtr Next;
    /// <summary>
    /// The int fields carry OpenGL ES enum values; Default leaves every one of them, MaxAnisotropy
    /// and BorderColor at zero, so callers set each one before use.
    /// </summary>
    public int MinFilter;
    public int MagFilter;
    public int WrapModeS;
    public int WrapModeT;
    public int SwizzleRed;
    public int SwizzleGreen;
    public int SwizzleBlue;
    public int SwizzleAlpha;
    public float MaxAnisotropy;
    public Color4 BorderColor;

    public readonly static SwapchainStateSamplerOpenGLESFB Default = new SwapchainStateSamplerOpenGLESFB
    {
        Type = StructureType.SwapchainStateSamplerOpenGLESFB
    };
}

public struct SystemBodyTrackingPropertiesBD
{
    public StructureType Type;
    public IntPtr Next;
    public bool SupportsBodyTracking;

    public readonly static SystemBodyTrackingPropertiesBD Default = new SystemBodyTrackingPropertiesBD
    {
        Type = StructureType.SystemBodyTrackingPropertiesBD
    };
}

public struct SystemBodyTrackingPropertiesFB
{
    public StructureType Type;
    public IntPtr Next;
    public bool SupportBodyTracking;

    public readonly static SystemBodyTrackingPropertiesFB Default = new SystemBodyTrackingPropertiesFB
    {
        Type = StructureType.SystemBodyTrackingPropertiesFB
    };
}

public struct SystemDynamicObjectKeyboardProperties
{
    public StructureType Type;
    public IntPtr Next;
    public bool SupportsDynamicObjectKeyboard;

    public static SystemDynamicObjectKeyboardProperties Default = new SystemDynamicObjectKeyboardProperties
    {
        Type = StructureType.SystemDynamicObjectKeyboardProperties
    };
}

public struct SystemDynamicObjectTrackerProperties
{
    public StructureType Type;
    public IntPtr Next;
    public bool SupportsDynamicObjectTracker;

    public static SystemDynamicObjectTrackerProperties Default = new SystemDynamicObjectTrackerProperties
    {
        Type = StructureType.SystemDynamicObjectTrackerProperties
    };
}

public struct SystemEyeTrackingPropertiesANDROID
{
    public StructureType Type;
    public IntPtr Next;
    public bool SupportsEyeTracking;

    public readonly static SystemEyeTrackingPropertiesANDROID Default = new SystemEyeTrackingPropertiesANDROID
    {
        Type = StructureType.SystemEyeTrackingPropertiesANDROID
    };
}

public struct SystemEyeTrackingPropertiesFB
{
    public StructureType Type;
    public IntPtr Next;
    public bool SupportsEyeTracking;

    public readonly static SystemEyeTrackingPropertiesFB Default = new SystemEyeTrackingPropertiesFB
    {
        Type = StructureType.SystemEyeTrackingPropertiesFB
    };
}

/// <summary>
/// Read through the properties chain as raw memory, so each XrBool32 gets its own four bytes.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 24)]
public struct SystemFaceTrackingProperties2FB
{
    /// <summary>
    /// The offsets are fixed: Type at 0, Next at 8, then two four-byte booleans at 16 and 20, which
    /// gives the declared Size of 24. Reordering or adding fields means adjusting these offsets and
    /// Size together.
    /// </summary>
    [FieldOffset(0)] public StructureType Type;
    [FieldOffset(8)] public IntPtr Next;
    [FieldOffset(16)] public bool SupportsVisualFaceTracking;
    [FieldOffset(20)] public bool SupportsAudioFaceTracking;

    public readonly static SystemFaceTrackingProperties2FB Default = new SystemFaceTrackingProperties2FB
    {
        Type = StructureType.SystemFaceTrackingProperties2FB
    };
}

public struct SystemFaceTrackingPropertiesANDROID
{
    public StructureType Type;
    public IntPtr Next;
    public bool SupportsFaceTracking;

    public readonly static SystemFaceTrackingPropertiesANDROID Default = new SystemFaceTrackingPropertiesANDROID
    {
        Type = StructureType.SystemFaceTrackingPropertiesANDROID
    };
}

public struct SystemFaceTrackingPropertiesFB
{
    public StructureType Type;
    public IntPtr Next;
    public bool SupportsFaceTracking;

    public readonly static SystemFaceTrackingPropertiesFB Default = new SystemFaceTrackingPropertiesFB
    {
        Type = StructureType.SystemFaceTrackingPropertiesFB
    };
}

public struct SystemGetInfo
{
    public StructureType Type;
    public IntPtr Next;
    public FormFactor FormFactor;

    /// <summary>
    /// Builds the struct directly with Next cleared instead of copying a Default template, so no
    /// extension chain is attached.
    /// </summary>
    public SystemGetInfo(FormFactor formFactor)
    {
        Type = StructureType.SystemGetInfo;
        Next = IntPtr.Zero;
        FormFactor = formFactor;
    }
}

public struct SystemHandTrackingPropertiesEXT
{
    public StructureType Type;
    public IntPtr Next;
    public bool SupportsHandTracking;

    public readonly static SystemHandTrackingPropertiesEXT Default = new SystemHandTrackingPropertiesEXT
    {
        Type = StructureType.SystemHandTrackingPropertiesEXT
    };
}

public struct SystemKeyboardTrackingPropertiesFB
{
    public StructureType Type;
    public IntPtr Next;
    public bool SupportsKeyboardTracking;

    public readonly static SystemKeyboardTrackingPropertiesFB Default = new SystemKeyboardTrackingPropertiesFB
    {
        Type = StructureType.SystemKeyboardTrackingPropertiesFB
    };
}


public struct SystemProperties
{
    public StructureType Type;
    public IntPtr Next;
    public long SystemId;
    public int VendorId;
    /// <summary>
    /// SystemName is marshaled as a fixed inline buffer of 256 characters inside the struct, not as
    /// a pointer. That makes the struct non-blittable, so it must pass through the marshaler, and
    /// with the default ANSI character set the buffer takes 256 bytes.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string SystemName;
    /// <summary>
    /// The nested graphics and tracking property structs are filled in place by the runtime along
    /// with the fields above.
    /// </summary>
    public SystemGraphicsProperties GraphicsProperties;
    public SystemTrackingProperties TrackingProperties;

    public readonly static SystemProperties Default = new SystemProperties
    {
        Type = StructureType.SystemProperties
    };
}

public struct SystemPropertiesBodyTrackingCalibrationMETA
{
    public StructureType Type;
    public IntPtr Next;
    public bool SupportsHeightOverride;

    public readonly static SystemPropertiesBodyTrackingCalibrationMETA Default = new SystemPropertiesBodyTrackingCalibrationMETA
    {
        Type = StructureType.SystemPropertiesBodyTrackingCalibrationMETA
    };
}

public struct SystemPropertiesBodyTrackingFidelityMETA
{
    public StructureType Type;
    public IntPtr Next;
    public bool SupportsBodyTrackingFidelity;

    public readonly static SystemPropertiesBodyTrackingFidelityMETA Default = new SystemPropertiesBodyTrackingFidelityMETA
    {
        Type = StructureType.SystemPropertiesBodyTrackingFidelityMETA
    };
}

public struct SystemPropertiesBodyTrackingFullBodyMeta
{
    public StructureType Type;
    public System.IntPtr Next;
    public bool SupportsFullBodyTracking;

    public readonly static SystemPropertiesBodyTrackingFullBodyMeta Default = new SystemPropertiesBodyTrackingFullBodyMeta
    {
        Type = StructureType.SystemPropertiesBodyTrackingFullBodyMETA,
    };
}

public struct SystemPropertiesSimultaneousHandsAndControllersMETA
{
    public StructureType Type;
    public IntPtr Next;
    public bool SupportsSimultaneousHandsAndControllers;

    public readonly static SystemPropertiesSimultaneousHandsAndControllersMETA Default = new SystemPropertiesSimultaneousHandsAndControllersMETA
    {
        Type = StructureType.SystemPropertiesSimultaneousHandsAndControllersMETA
    };
}

public struct SystemRenderModelPropertiesFB
{
    public StructureType Type;
    public IntPtr Next;
    public bool SupportsRenderModelLoading;

    public readonly static SystemRenderModelPropertiesFB Default = new SystemRenderModelPropertiesFB
    { 
        Type = StructureType.SystemRenderModelPropertiesFB
    };
}

public struct SystemSpaceDiscoveryProperties
{
    public StructureType Type;
    public IntPtr Next;
    public bool SupportsSpaceDiscovery;

    public readonly static SystemSpaceDiscoveryProperties Default = new SystemSpaceDiscoveryProperties
    {
        Type = StructureType.SystemSpaceDiscoveryProperties
    };
}

public struct SystemSpacePersistenceProperties
{
    public StructureType Type;
    public IntPtr Next;
    public bool SupportsSpacePersistence;

    public readonly static SystemSpacePersistenceProperties Default = new SystemSpacePersistenceProperties
    {
        Type = StructureType.SystemSpacePersistenceProperties
    };
}

public struct SystemSpaceWarpPropertiesFB
{
    public StructureType Type;
    public IntPtr Next;
    public int RecommendedMotionVectorImageRectWidth;
    public int RecommendedMotionVectorImageRectHeight;

    public readonly static SystemSpaceWarpPropertiesFB Default = new SystemSpaceWarpPropertiesFB
    {
        Type = StructureType.SystemSpaceWarpPropertiesFB
    };
}

public struct SystemSpatialEntityProperties
{
    public StructureType Type;
    public IntPtr Next;
    public bool SupportsSpatialEntity;

    public readonly static SystemSpatialEntityProperties Default = new SystemSpatialEntityProperties
    {
        Type = StructureType.SystemSpatialEntityProperties
    };
}

public struct Tracking2
{
    /// <summary>
    /// Groups the head pose with each eye's projection matrix, view matrix, field of view and pose,
    /// so both eyes can be read from one value.
    /// </summary>
    public RigidBodyPoseF HeadPose;
    public Matrix ProjectionMatrixLeft;
    public Matrix ViewMatrixLeft;
    public FovF FovLeft;
    public Pose PoseLeft;
    public Matrix ProjectionMatrixRight;
    public Matrix ViewMatrixRight;
    public FovF FovRight;
    public Pose PoseRight;

    /// <summary>
    /// Returns the distance between the translation rows M41–M43 of the right and left view
    /// matrices, rounded to five decimals with midpoints away from zero. For translations (0.032,
    /// 0, 0) and (-0.031, 0, 0) the difference is (-0.063, 0, 0) and the result is 0.063. The
    /// squares are summed as float and widened to double only for Math.Sqrt.
    /// </summary>
    public float GetIPD()
    {
        var rightToLeftVector = new Vector3(ViewMatrixRight.M41 - ViewMatrixLeft.M41, ViewMatrixRight.M42 - ViewMatrixLeft.M42, ViewMatrixRight.M43 - ViewMatrixLeft.M43);
        return (float)Math.Round(Math.Sqrt(rightToLeftVector.X * rightToLeftVector.X + rightToLeftVector.Y * rightToLeftVector.Y + rightToLeftVector.Z * rightToLeftVector.Z), 5, MidpointRounding.AwayFromZero);
    }
}

public struct TriangleMeshCreateInfoFB
{
    public StructureType Type;
    public IntPtr Next;
    public TriangleMeshFlagsFB Flags;
    public WindingOrderFB WindingOrder;
    /// <summary>
    /// VertexBuffer holds VertexCount positions, and IndexBuffer holds three indices per triangle,
    /// so TriangleCount 2 needs six entries, each indexing into VertexBuffer. Both buffers must
    /// stay pinned during the create call, and WindingOrder states which vertex order faces front.
    /// </summary>
    public int VertexCount;
    public unsafe Vector3* VertexBuffer;
    public int TriangleCount;
    public unsafe uint* IndexBuffer;

    public readonly static TriangleMeshCreateInfoFB Default = new TriangleMeshCreateInfoFB
    {
        Type = StructureType.TriangleMeshCreateInfoFB
    };
}

public struct ViewLocateInfo
{
    public StructureType Type;
    public IntPtr Next;
    public ViewConfigurationType ViewConfigurationType;
    public long DisplayTime;
    public IntPtr Space;

    /// <summary>
    /// Like SystemGetInfo, this sets Type and clears Next directly. DisplayTime is the time the
    /// views are located for, and Space is the handle the resulting view poses are expressed in.
    /// </summary>
    public ViewLocateInfo(ViewConfigurationType viewConfigurationType, long displayTime, IntPtr space)
    {
        Type = StructureType.ViewLocateInfo;
        Next = IntPtr.Zero;
        ViewConfigurationType = viewConfigurationType;
        DisplayTime = displayTime;
        Space = space;
    }
}

public struct ViewState
{
    public StructureType Type;
    public IntPtr Next;
    /// <summary>
    /// ViewStateFlags is written by the runtime to tell which parts of the located view poses are
    /// valid or tracked.
    /// </summary>
    public ViewStateFlags ViewStateFlags;

    public readonly static ViewState Default = new ViewState
    {
        Type = StructureType.ViewState
    };
}

public struct XrVersion
{
    /// <summary>
    /// Holds the whole version in one 64-bit value: major in bits 48–63, minor in bits 32–47 and
    /// patch in bits 0–31.
    /// </summary>
    private ulong _version;

    public XrVersion(ushort major, ushort minor, uint patch)
    {
        // For example, major 1, minor 0 and patch 34 give 0x0001000000000022. Each mask matches
        // its parameter's width, so no part can spill into a neighbouring range.
        _version = ((ulong)(major & 0xffff) << 48) | ((ulong)(minor & 0xffff) << 32) | (ulong)(patch & 0xffffffff);
    }

    public ushort Major
    {
        get => (ushort)(_version >> 48);
        // The setter first clears bits 48–63 with an inverted mask and then ORs in the new value,
        // leaving minor and patch untouched; Minor and Patch follow the same clear-then-set steps
        // on their own bit ranges.
        set => _version = (_version & ~(0xffffUL << 48)) | ((ulong)(value & 0xffff) << 48);
    }

    public ushort Minor
    {
        // After shifting right by 32, the major part still sits in bits 16–31, so the 0xffff mask
        // keeps only the minor part.
        get => (ushort)((_version >> 32) & 0xffff);
        set => _version = (_version & ~(0xffffUL << 32)) | ((ulong)(value & 0xffff) << 32);
    }

    public uint Patch
    {
        get => (uint)(_version & 0xffffffff);
        set => _version = (_version & ~0xffffffffUL) | (ulong)(value & 0xffffffff);
    }
}
