/*
 * Defines value types that mirror native OpenXR structures, plus a few engine-side input snapshots
 * built from them. Most of these structs start with a StructureType tag and a Next pointer. Most
 * also expose a static instance with only that tag set, so a copy of it has Type filled in and
 * every other field zero before it is handed to native code. Fixed-size sbyte arrays hold native
 * text inline. Properties read that text up to the first zero byte, and the action and action-set
 * names are written back as UTF-8 with a terminator. Count-and-pointer pairs refer to memory that
 * the caller allocates and keeps valid, and these structs free none of it.
 */
using Xenko.Core.Mathematics;
using System;
using System.Runtime.InteropServices;
using System.Text;
using BodyJointLocation = CyveRel.Interfaces.BodyJointLocation;
using FovPort = CyveRel.Interfaces.FovPort;
using SkeletonJoint = Xenko.OpenXR.BodySkeletonJointFB;
using Pose = Xenko.Core.Mathematics.Pose;
using Quaternion = Stride.Core.Mathematics.Quaternion;
using Vector2 = Stride.Core.Mathematics.Vector2;
using Vector3 = Stride.Core.Mathematics.Vector3;
using Vector4 = Stride.Core.Mathematics.Vector4;

namespace Xenko.OpenXR
{
    /// <summary>
    /// Base event data carrying a Guid and a pointer-sized request value.
    /// SpatialEntityLocationEventArgs adds a Pose on top of these two fields.
    /// </summary>
    public class SpatialEntityEventArgs : EventArgs
    {
        public Guid Uuid;
        public IntPtr RequestId;
    }

    public class SpatialEntityLocationEventArgs : SpatialEntityEventArgs
    {
        public Pose Pose { get; set; }
    }

    /// <summary>
    /// The field order is the memory layout, because C# structs are sequential by default. Both
    /// names are stored inline as 64- and 128-byte arrays, not as pointers, so the struct's size
    /// includes them.
    /// </summary>
    public struct ActionCreateInfo
    {
        public StructureType Type;
        public IntPtr Next;
        private unsafe fixed sbyte _actionName[64];
        public ActionType ActionType;
        /// <summary>
        /// Count of entries at SubactionPaths. The struct holds only the pointer, so the caller
        /// keeps that memory alive while the struct is in use.
        /// </summary>
        public int CountSubactionPaths;
        public IntPtr SubactionPaths;
        private unsafe fixed sbyte _localizedActionName[128];

        /// <summary>
        /// A leading zero byte returns string.Empty without decoding anything. Any other content is
        /// read up to its first zero byte.
        /// </summary>
        public unsafe string ActionName
        {
            get
            {
                // The fixed statement pins the inline buffer so the pointer stays valid while the
                // string is built from it.
                fixed (sbyte* buf = _actionName)
                {
                    if (buf[0] == 0)
                        return string.Empty;
                    return new string(buf);
                }
            }
            set
            {
                fixed (sbyte* buf = _actionName)
                {
                    // Null and empty values both take the else branch, which writes a single zero
                    // at the start. The getter then reports string.Empty.
                    if (!string.IsNullOrEmpty(value))
                    {
                        // Pinning the string gives GetBytes a char pointer, and the byte count it
                        // returns is where the terminator goes. Example: "grab" writes 4 bytes,
                        // then buf[4] = 0.
                        fixed (char* newValue = value)
                        {
                            // Writes at most 63 bytes and a terminating zero. Encoding.GetBytes
                            // throws if the UTF-8 form of the value needs more, so a name over 63
                            // bytes fails here. Multi-byte characters count by byte, not by char.
                            buf[Encoding.UTF8.GetBytes(newValue, value.Length, (byte*)buf, 63)] = 0;
                        }
                    }
                    else
                        buf[0] = 0;
                }
            }
        }

        /// <summary>
        /// Uses the same read and write rules as ActionName, over the 128-byte buffer.
        /// </summary>
        public unsafe string LocalizedActionName
        {
            get
            {
                fixed (sbyte* buf = _localizedActionName)
                {
                    if (buf[0] == 0)
                        return string.Empty;
                    return new string(buf);
                }
            }
            set
            {
                fixed (sbyte* buf = _localizedActionName)
                {
                    // Bytes past the new terminator keep whatever an earlier, longer name left
                    // there. Readers stop at the first zero, so that leftover text is not
                    // returned.
                    if (!string.IsNullOrEmpty(value))
                    {
                        fixed (char* newValue = value)
                        {
                            // The limit is 127 bytes of UTF-8 and the terminating zero, not 128
                            // characters, so the string may hold fewer characters than that.
                            buf[Encoding.UTF8.GetBytes(newValue, value.Length, (byte*)buf, 127)] = 0;
                        }
                    }
                    else
                        buf[0] = 0;
                }
            }
        }
    }

    /// <summary>
    /// Holds an action set's name and display name inline as 64- and 128-byte arrays, followed by
    /// an int Priority. The properties use the same zero-terminated scheme as ActionCreateInfo.
    /// </summary>
    public struct ActionSetCreateInfo
    {
        public StructureType Type;
        public IntPtr Next;
        private unsafe fixed sbyte _actionSetName[64];
        private unsafe fixed sbyte _localizedActionSetName[128];
        public int Priority;

        /// <summary>
        /// Returns string.Empty when the first byte is zero, otherwise the text up to the first
        /// zero byte.
        /// </summary>
        public unsafe string ActionSetName
        {
            get
            {
                fixed (sbyte* buf = _actionSetName)
                {
                    if (buf[0] == 0)
                        return string.Empty;
                    return new string(buf);
                }
            }
            set
            {
                fixed (sbyte* buf = _actionSetName)
                {
                    // A null or empty name clears the buffer by zeroing only its first byte.
                    if (!string.IsNullOrEmpty(value))
                    {
                        fixed (char* newValue = value)
                        {
                            // Throws when the UTF-8 bytes of the value and the terminating zero
                            // do not fit in 64.
                            buf[Encoding.UTF8.GetBytes(newValue, value.Length, (byte*)buf, 63)] = 0;
                        }
                    }
                    else
                        buf[0] = 0;
                }
            }
        }

        /// <summary>
        /// Same rules as ActionSetName, applied to the 128-byte display-name buffer.
        /// </summary>
        public unsafe string LocalizedActionSetName
        {
            get
            {
                fixed (sbyte* buf = _localizedActionSetName)
                {
                    if (buf[0] == 0)
                        return string.Empty;
                    return new string(buf);
                }
            }
            set
            {
                fixed (sbyte* buf = _localizedActionSetName)
                {
                    if (!string.IsNullOrEmpty(value))
                    {
                        fixed (char* newValue = value)
                        {
                            // Throws when the UTF-8 bytes of the value and the terminating zero
                            // do not fit in 128.
                            buf[Encoding.UTF8.GetBytes(newValue, value.Length, (byte*)buf, 127)] = 0;
                        }
                    }
                    else
                        buf[0] = 0;
                }
            }
        }
    }

    /// <summary>
    /// Output struct for a boolean action. Copying Default sets Type, and the other fields stay
    /// zero until native code writes them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ActionStateBoolean
    {
        public StructureType Type;
        public IntPtr Next;
        public bool CurrentState;
        public bool ChangedSinceLastSync;
        public long LastChangeTime;
        public bool IsActive;

        /// <summary>
        /// This is a static readonly struct, so reading it yields a copy. Callers can change their
        /// copy without altering this instance.
        /// </summary>
        public static readonly ActionStateBoolean Default = new ActionStateBoolean
        {
            Type = StructureType.ActionStateBoolean,
        };
    }

    /// <summary>
    /// Same field order as ActionStateBoolean, with a float CurrentState in place of the bool.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ActionStateFloat
    {
        public StructureType Type;
        public IntPtr Next;
        public float CurrentState;
        public bool ChangedSinceLastSync;
        public long LastChangeTime;
        public bool IsActive;

        public static readonly ActionStateFloat Default = new ActionStateFloat
        {
            Type = StructureType.ActionStateFloat,
        };
    }

    /// <summary>
    /// Input for a state query. Action and SubactionPath are pointer-sized handle values, and
    /// Default leaves both of them zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ActionStateGetInfo
    {
        public StructureType Type;
        public IntPtr Next;
        public IntPtr Action;
        public IntPtr SubactionPath;

        public static readonly ActionStateGetInfo Default = new ActionStateGetInfo
        {
            Type = StructureType.ActionStateGetInfo,
        };
    }

    /// <summary>
    /// Pose actions report only IsActive here; the pose itself is not a field of this struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ActionStatePose
    {
        public StructureType Type;
        public IntPtr Next;
        public bool IsActive;

        public static readonly ActionStatePose Default = new ActionStatePose
        {
            Type = StructureType.ActionStatePose,
        };
    }

    /// <summary>
    /// CurrentState is the engine's Vector2, two consecutive floats laid out where the native
    /// vector sits.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ActionStateVector2F
    {
        public StructureType Type;
        public IntPtr Next;
        public Vector2 CurrentState;
        public bool ChangedSinceLastSync;
        public long LastChangeTime;
        public bool IsActive;

        public static readonly ActionStateVector2F Default = new ActionStateVector2F
        {
            Type = StructureType.ActionStateVector2f,
        };
    }

    /// <summary>
    /// Pairs an action handle with a path handle. It has no Type or Next field and is built through
    /// the constructor.
    /// </summary>
    public struct ActionSuggestedBinding
    {
        public IntPtr Action;
        public IntPtr Path;

        public ActionSuggestedBinding(IntPtr action, IntPtr path)
        {
            Action = action;
            Path = path;
        }
    }

    /// <summary>
    /// Read-only view of a layer record; both text buffers are 256 bytes and have getters only.
    /// </summary>
    public struct ApiLayerProperties
    {
        public StructureType Type;
        public IntPtr Next;
        private unsafe fixed sbyte _layerName[256];
        public XrVersion SpecVersion;
        public uint LayerVersion;
        private unsafe fixed sbyte _description[256];

        public unsafe string LayerName
        {
            get
            {
                // No empty check is needed: a leading zero byte already yields an empty string
                // from the sbyte* constructor.
                fixed (sbyte* buf = _layerName)
                {
                    return new string(buf);
                }
            }
        }

        public unsafe string Description
        {
            get
            {
                fixed (sbyte* buf = _description)
                {
                    return new string(buf);
                }
            }
        }
    }

    /// <summary>
    /// JointLocations points at caller memory holding JointCount entries. The struct neither
    /// allocates nor frees that memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BodyJointLocationsBD
    {
        public StructureType Type;
        public IntPtr Next;
        public bool AllJointPosesTracked;
        public int JointCount;
        public unsafe BodyJointLocation* JointLocations;

        public static readonly BodyJointLocationsBD Default = new BodyJointLocationsBD
        {
            Type = StructureType.BodyJointsLocationsBD,
        };
    }

    /// <summary>
    /// FB variant of the joint-location output. It adds IsActive, Confidence, a skeleton change
    /// counter and a timestamp around the same count-and-pointer pair.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BodyJointLocationsFB
    {
        public StructureType Type;
        public IntPtr Next;
        public bool IsActive;
        public float Confidence;
        public int JointCount;
        public unsafe BodyJointLocation* JointLocations;
        public int SkeletonChangedCount;
        public long Time;

        public static readonly BodyJointLocationsFB Default = new BodyJointLocationsFB
        {
            Type = StructureType.BodyJointLocationsFB,
        };
    }

    /// <summary>
    /// Joints uses the SkeletonJoint alias, which resolves to BodySkeletonJointFB, and JointCount
    /// gives the number of entries behind it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BodySkeletonFB
    {
        public StructureType Type;
        public IntPtr Next;
        public int JointCount;
        public unsafe SkeletonJoint* Joints;

        public static readonly BodySkeletonFB Default = new BodySkeletonFB
        {
            Type = StructureType.BodySkeletonFB,
        };
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BodyTrackerCreateInfoBD
    {
        public StructureType Type;
        public IntPtr Next;
        public BodyJointSetBD JointSet;

        /// <summary>
        /// Default also presets JointSet from BodyJointSetBD.Default, so a copy can be passed
        /// without setting JointSet.
        /// </summary>
        public static readonly BodyTrackerCreateInfoBD Default = new BodyTrackerCreateInfoBD
        {
            Type = StructureType.BodyTrackerCreateInfoBD,
            JointSet = BodyJointSetBD.Default,
        };
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BodyTrackerCreateInfoFB
    {
        public StructureType Type;
        public IntPtr Next;
        public BodyJointSet BodyJointSet;

        /// <summary>
        /// Default presets BodyJointSet from BodyJointSet.Default as well as setting Type.
        /// </summary>
        public static readonly BodyTrackerCreateInfoFB Default = new BodyTrackerCreateInfoFB
        {
            Type = StructureType.BodyTrackerCreateInfoFB,
            BodyJointSet = BodyJointSet.Default,
        };
    }

    /// <summary>
    /// BodyHeight is a plain float; the code applies no unit conversion or range check to it.
    /// </summary>
    public struct BodyTrackingCalibrationInfoMETA
    {
        public StructureType Type;
        public IntPtr Next;
        public float BodyHeight;

        public static readonly BodyTrackingCalibrationInfoMETA Default = new BodyTrackingCalibrationInfoMETA
        {
            Type = StructureType.BodyTrackingCalibrationInfoMETA,
        };
    }

    /// <summary>
    /// Output struct in which the runtime writes Status. Default leaves Status zero.
    /// </summary>
    public struct BodyTrackingCalibrationStatusMETA
    {
        public StructureType Type;
        public IntPtr Next;
        public BodyTrackingCalibrationState Status;

        public static readonly BodyTrackingCalibrationStatusMETA Default = new BodyTrackingCalibrationStatusMETA
        {
            Type = StructureType.BodyTrackingCalibrationStatusMETA,
        };
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BodyTrackingFidelityStatusMETA
    {
        public StructureType Type;
        public IntPtr Next;
        public BodyTrackingFidelity Fidelity;

        public static readonly BodyTrackingFidelityStatusMETA Default = new BodyTrackingFidelityStatusMETA
        {
            Type = StructureType.BodyTrackingFidelityStatusMETA,
        };
    }

    /// <summary>
    /// Uses the capacity-input / count-output pattern. With VertexCapacityInput set to 0, a call
    /// reports the needed count in VertexCapacityOutput. A second call with a buffer of that many
    /// Vector2 values at Vertices then receives the points.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Boundary2D
    {
        public StructureType Type;
        public IntPtr Next;
        public int VertexCapacityInput;
        public int VertexCapacityOutput;
        public unsafe Vector2* Vertices;

        public static readonly Boundary2D Default = new Boundary2D
        {
            Type = StructureType.Boundary2D,
        };
    }

    /// <summary>
    /// ColorScale and ColorBias are engine Color4 values of four floats each, placed where the
    /// native RGBA float values sit.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CompositionLayerColorScaleBiasKHR
    {
        public StructureType Type;
        public IntPtr Next;
        public Color4 ColorScale;
        public Color4 ColorBias;

        public static readonly CompositionLayerColorScaleBiasKHR Default = new CompositionLayerColorScaleBiasKHR
        {
            Type = StructureType.CompositionLayerColorScaleBiasKHR,
        };
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CompositionLayerImageLayoutFB
    {
        public StructureType Type;
        public IntPtr Next;
        public CompositionLayerImageLayoutFlagsFB Flags;

        /// <summary>
        /// The only preset here is named VerticalFlip rather than Default, and it sets the layout
        /// flag as well as Type.
        /// </summary>
        public static readonly CompositionLayerImageLayoutFB VerticalFlip = new CompositionLayerImageLayoutFB
        {
            Type = StructureType.CompositionLayerImageLayoutFB,
            Flags = CompositionLayerImageLayoutFlagsFB.VerticalFlip,
        };
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DynamicObjectData
    {
        public StructureType Type;
        public IntPtr Next;
        public DynamicObjectClass ClassType;
        /// <summary>
        /// This field is static but not readonly, unlike most presets in this file. Assigning to it
        /// changes what every later copy starts from.
        /// </summary>
        public static DynamicObjectData Default = new DynamicObjectData
        {
            Type = StructureType.DynamicObjectData,
        };
    }

    public struct DynamicObjectTrackedClassesSetInfo
    {
        public StructureType Type;
        public IntPtr Next;
        public int ClassCount;
        /// <summary>
        /// Classes points at ClassCount enum values in caller memory.
        /// </summary>
        public unsafe DynamicObjectClass* Classes;

        /// <summary>
        /// Mutable static, like DynamicObjectData.Default, so writes to it affect later copies.
        /// </summary>
        public static DynamicObjectTrackedClassesSetInfo Default = new DynamicObjectTrackedClassesSetInfo
        {
            Type = StructureType.DynamicObjectTrackedClassesSetInfo,
        };
    }

    public struct DynamicObjectTrackerCreateInfo
    {
        public StructureType Type;
        public IntPtr Next;

        /// <summary>
        /// Contains only the tag and chain pointer; copying Default is enough to fill it.
        /// </summary>
        public static DynamicObjectTrackerCreateInfo Default = new DynamicObjectTrackerCreateInfo
        {
            Type = StructureType.DynamicObjectTrackerCreateInfo,
        };
    }

    /// <summary>
    /// ExtensionNamePtr is a public 128-byte inline array. ExtensionName reads it up to the first
    /// zero byte.
    /// </summary>
    public struct ExtensionProperties
    {
        public StructureType Type;
        public IntPtr Next;
        public unsafe fixed sbyte ExtensionNamePtr[128];
        public XrVersion ExtensionVersion;

        public unsafe string ExtensionName
        {
            get
            {
                fixed (sbyte* buf = ExtensionNamePtr)
                {
                    if ((IntPtr)buf == IntPtr.Zero) return null;
                    return new string(buf);
                }
            }
        }
    }

    /// <summary>
    /// Holds a gaze for each eye and the Time they refer to. Default tags it with the EyeGazesFB
    /// structure type.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct EyeGazes
    {
        public StructureType Type;
        public IntPtr Next;
        public EyeGaze LeftGaze;
        public EyeGaze RightGaze;
        public long Time;

        public static readonly EyeGazes Default = new EyeGazes
        {
            Type = StructureType.EyeGazesFB,
        };
    }

    /// <summary>
    /// Holds both Eye entries plus the Mode field; Default tags it with the Android eyes structure
    /// type.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Eyes
    {
        public StructureType Type;
        public IntPtr Next;
        public Eye LeftEye;
        public Eye RightEye;
        public EyeTrackingMode Mode;

        public static readonly Eyes Default = new Eyes
        {
            Type = StructureType.EyesANDROID,
        };
    }

    /// <summary>
    /// Query input carrying a long Time and a BaseSpace handle, both zero in Default.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct EyesGetInfo
    {
        public StructureType Type;
        public IntPtr Next;
        public long Time;
        public IntPtr BaseSpace;

        public static readonly EyesGetInfo Default = new EyesGetInfo
        {
            Type = StructureType.EyesGetInfoANDROID,
        };
    }

    public struct EyeTrackerCreateInfoANDROID
    {
        public StructureType Type;
        public IntPtr Next;

        public static readonly EyeTrackerCreateInfoANDROID Default = new EyeTrackerCreateInfoANDROID
        {
            Type = StructureType.EyeTrackerCreateInfoANDROID,
        };
    }

    /// <summary>
    /// Contains two independent capacity/count pairs. Parameters and RegionConfidences each need
    /// their own caller buffer and capacity value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FaceState
    {
        public StructureType Type;
        public IntPtr Next;
        public int ParametersCapacityInput;
        public int ParametersCapacityOutput;
        public unsafe float* Parameters;
        public FaceTrackingState FaceTrackingState;
        public long SampleTime;
        public bool IsValid;
        public int RegionConfidencesCapacityInput;
        public int RegionConfidencesCountOutput;
        public unsafe float* RegionConfidences;

        public static readonly FaceState Default = new FaceState
        {
            Type = StructureType.FaceStateANDROID,
        };
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FaceStateGetInfo
    {
        public StructureType Type;
        public IntPtr Next;
        public long Time;

        public static readonly FaceStateGetInfo Default = new FaceStateGetInfo
        {
            Type = StructureType.FaceStateGetInfoANDROID,
        };
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FaceTrackerCreateInfo
    {
        public StructureType Type;
        public IntPtr Next;
        public FaceExpressionSet FaceExpressionSet;

        public static readonly FaceTrackerCreateInfo Default = new FaceTrackerCreateInfo
        {
            Type = StructureType.FaceTrackerCreateInfoFB,
            FaceExpressionSet = FaceExpressionSet.Default,
        };
    }

    /// <summary>
    /// Adds a requested data-source list to the FB create info. RequestedDataSourceCount has to
    /// match the number of entries at RequestedDataSources.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FaceTrackerCreateInfo2
    {
        public StructureType Type;
        public IntPtr Next;
        public FaceExpressionSet2 FaceExpressionSet;
        public int RequestedDataSourceCount;
        public unsafe FaceTrackingDataSource2* RequestedDataSources;

        public static readonly FaceTrackerCreateInfo2 Default = new FaceTrackerCreateInfo2
        {
            Type = StructureType.FaceTrackerCreateInfo2FB,
            FaceExpressionSet = FaceExpressionSet2.Default,
        };
    }

    public struct FaceTrackerCreateInfoANDROID
    {
        public StructureType Type;
        public IntPtr Next;

        public static readonly FaceTrackerCreateInfoANDROID Default = new FaceTrackerCreateInfoANDROID
        {
            Type = StructureType.FaceTrackerCreateInfoANDROID,
        };
    }

    /// <summary>
    /// Angles are in radians. For positive tangents the conversions below make left and down
    /// negative and right and up positive.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FovF
    {
        public float AngleLeft;
        public float AngleRight;
        public float AngleUp;
        public float AngleDown;

        /// <summary>
        /// Converts tangent half-extents to angles. Example: LeftTan 1 and RightTan 1 give
        /// AngleLeft of about -0.785 and AngleRight of about +0.785, and DownTan 0.5 gives
        /// AngleDown of about -0.464.
        /// </summary>
        public static explicit operator FovF(in FovPort value)
        {
            return new FovF
            {
                AngleLeft = (float)-Math.Atan(value.LeftTan),
                AngleRight = (float)Math.Atan(value.RightTan),
                AngleUp = (float)Math.Atan(value.UpTan),
                AngleDown = (float)-Math.Atan(value.DownTan),
            };
        }

        /// <summary>
        /// Inverse of the conversion above: negating Left and Down restores positive tangents, so a
        /// round trip returns the same values up to float rounding. Example: AngleDown -0.464 gives
        /// DownTan of about 0.5.
        /// </summary>
        public static explicit operator FovPort(in FovF value)
        {
            return new FovPort
            {
                UpTan = (float)Math.Tan(value.AngleUp),
                DownTan = (float)-Math.Tan(value.AngleDown),
                LeftTan = (float)-Math.Tan(value.AngleLeft),
                RightTan = (float)Math.Tan(value.AngleRight),
            };
        }
    }

    /// <summary>
    /// Output of a frame wait. PredictedDisplayTime is a long time value written by the runtime,
    /// and ShouldRender is a runtime-written bool.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FrameState
    {
        public StructureType Type;
        public IntPtr Next;
        public long PredictedDisplayTime;
        /// <summary>
        /// Nanoseconds, as the runtime writes an XrDuration.
        /// </summary>
        public long PredictedDisplayPeriod;
        public bool ShouldRender;

        public static readonly FrameState Default = new FrameState
        {
            Type = StructureType.FrameState,
        };
    }

    /// <summary>
    /// Contains only the tag and chain pointer; copying Default is all a caller needs.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FrameWaitInfo
    {
        public StructureType Type;
        public IntPtr Next;

        public static readonly FrameWaitInfo Default = new FrameWaitInfo
        {
            Type = StructureType.FrameWaitInfo,
        };
    }

    /// <summary>
    /// Layer, Mesh and BaseSpace are handle values. Pose and Scale are engine math types stored
    /// inline.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct GeometryInstanceCreateInfoFB
    {
        public StructureType Type;
        public IntPtr Next;
        public IntPtr Layer;
        public IntPtr Mesh;
        public IntPtr BaseSpace;
        public Pose Pose;
        public Vector3 Scale;

        public static readonly GeometryInstanceCreateInfoFB Default = new GeometryInstanceCreateInfoFB
        {
            Type = StructureType.GeometryInstanceCreateInfoFB,
        };
    }

    /// <summary>
    /// Carries BaseSpace, Time, Pose and Scale for updating an instance's transform. Default leaves
    /// all of them zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct GeometryInstanceTransformFB
    {
        public StructureType Type;
        public IntPtr Next;
        public IntPtr BaseSpace;
        public long Time;
        public Pose Pose;
        public Vector3 Scale;

        public static readonly GeometryInstanceTransformFB Default = new GeometryInstanceTransformFB
        {
            Type = StructureType.GeometryInstanceTransformFB,
        };
    }

    /// <summary>
    /// The runtime fills in the minimum and maximum supported API versions. Default is a mutable
    /// static here too.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct GraphicsRequirementsOpenGLESKHR
    {
        public StructureType Type;
        public IntPtr Next;
        public XrVersion MinApiVersionSupported;
        public XrVersion MaxApiVersionSupported;

        public static GraphicsRequirementsOpenGLESKHR Default = new GraphicsRequirementsOpenGLESKHR
        {
            Type = StructureType.GraphicsRequirementsOpenGLESKHR,
        };
    }

    /// <summary>
    /// Runtime output for hand aim. InputStateHand's constructor converts its Status bits into
    /// engine flags and copies the four pinch strengths.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct HandTrackingAimStateFB
    {
        public StructureType Type;
        public IntPtr Next;
        public HandTrackingAimFlagsFB Status;
        public Pose AimPose;
        public float PinchStrengthIndex;
        public float PinchStrengthMiddle;
        public float PinchStrengthRing;
        public float PinchStrengthLittle;

        public static readonly HandTrackingAimStateFB Default = new HandTrackingAimStateFB
        {
            Type = StructureType.HandTrackingAimStateFB,
        };
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct HandTrackingDataSourceInfoEXT
    {
        public StructureType Type;
        public IntPtr Next;
        /// <summary>
        /// Count of entries in RequestedDataSources. Both must agree while the struct is chained.
        /// </summary>
        public int RequestedDataSourceCount;
        /// <summary>
        /// Pointer to caller memory; the struct does not own or free it.
        /// </summary>
        public unsafe HandTrackingDataSource* RequestedDataSources;

        public static readonly HandTrackingDataSourceInfoEXT Default = new HandTrackingDataSourceInfoEXT
        {
            Type = StructureType.HandTrackingDataSourceInfoEXT,
        };
    }

    /// <summary>
    /// Reports IsActive together with the DataSource value written by the runtime.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct HandTrackingDataSourceStateEXT
    {
        public StructureType Type;
        public IntPtr Next;
        public bool IsActive;
        public HandTrackingDataSource DataSource;

        public static readonly HandTrackingDataSourceStateEXT Default = new HandTrackingDataSourceStateEXT
        {
            Type = StructureType.HandTrackingDataSourceStateEXT,
        };
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct HandTrackingWideMotionModeInfoMETA
    {
        public StructureType Type;
        public IntPtr Next;
        /// <summary>
        /// The requested mode enum; Default leaves it zero.
        /// </summary>
        public HandTrackingWideMotionModeMETA RequestWideMotionMode;

        public static readonly HandTrackingWideMotionModeInfoMETA Default = new HandTrackingWideMotionModeInfoMETA
        {
            Type = StructureType.HandTrackingWideMotionModeInfoMETA,
        };
    }

    /// <summary>
    /// Engine snapshot of a gamepad, not a native struct: it has no Type or Next.
    /// </summary>
    public struct InputStateGamepad
    {
        public Button Buttons;
        public float LeftTrigger;
        public float RightTrigger;
        public Vector2 LeftJoystick;
        public Vector2 RightJoystick;

        /// <summary>
        /// Magnitude up to which a trigger or stick axis is treated as resting.
        /// </summary>
        public const float DeadZoneEpsilon = 0.25f;

        /// <summary>
        /// True when any button bit is set or any of the six analog values is further than
        /// DeadZoneEpsilon from zero. Example: LeftTrigger 0.2 with everything else zero gives
        /// false. RightJoystick.Y -0.3 gives true, because 0.3 lies outside 0.25.
        /// </summary>
        public bool IsActive()
        {
            return Buttons != 0 ||
            !MathUtil.WithinEpsilon(Math.Abs(LeftTrigger), 0f, DeadZoneEpsilon) ||
            !MathUtil.WithinEpsilon(Math.Abs(RightTrigger), 0f, DeadZoneEpsilon) ||
            !MathUtil.WithinEpsilon(Math.Abs(LeftJoystick.X), 0f, DeadZoneEpsilon) ||
            !MathUtil.WithinEpsilon(Math.Abs(LeftJoystick.Y), 0f, DeadZoneEpsilon) ||
            !MathUtil.WithinEpsilon(Math.Abs(RightJoystick.X), 0f, DeadZoneEpsilon) ||
            !MathUtil.WithinEpsilon(Math.Abs(RightJoystick.Y), 0f, DeadZoneEpsilon);
        }
    }

    /// <summary>
    /// Engine-side hand snapshot, built from HandTrackingAimStateFB by the constructor below.
    /// </summary>
    public struct InputStateHand
    {
        public float PinchStrengthIndex;
        public float PinchStrengthMiddle;
        public float PinchStrengthRing;
        public float PinchStrengthLittle;
        public Pose PointerPose;
        public InputStateHandStatus Status;

        /// <summary>
        /// Copies the pinch strengths and aim pose unchanged and translates each listed aim flag to
        /// its InputStateHandStatus counterpart. Aim bits with no mapping here are dropped.
        /// Example: IndexPinching | PointerPoseValid becomes IndexPinching | PointerValid.
        /// </summary>
        public InputStateHand(in HandTrackingAimStateFB aimState)
        {
            PinchStrengthIndex = aimState.PinchStrengthIndex;
            PinchStrengthMiddle = aimState.PinchStrengthMiddle;
            PinchStrengthRing = aimState.PinchStrengthRing;
            PinchStrengthLittle = aimState.PinchStrengthLittle;
            PointerPose = aimState.AimPose;

            // Starts with no flags, so Status holds only the bits set below.
            InputStateHandStatus status = 0;

            if ((aimState.Status & HandTrackingAimFlagsFB.IndexPinching) > 0)
                status |= InputStateHandStatus.IndexPinching;
            if ((aimState.Status & HandTrackingAimFlagsFB.MiddlePinching) > 0)
                status |= InputStateHandStatus.MiddlePinching;
            if ((aimState.Status & HandTrackingAimFlagsFB.RingPinching) > 0)
                status |= InputStateHandStatus.RingPinching;
            // The LittlePinching flag maps to PinkyPinching.
            if ((aimState.Status & HandTrackingAimFlagsFB.LittlePinching) > 0)
                status |= InputStateHandStatus.PinkyPinching;

            if ((aimState.Status & HandTrackingAimFlagsFB.SystemGestureProcessing) > 0)
                status |= InputStateHandStatus.SystemGestureProcessing;
            if ((aimState.Status & HandTrackingAimFlagsFB.MenuPressed) > 0)
                status |= InputStateHandStatus.MenuPressed;

            // PointerPoseValid becomes PointerValid. Without it, PointerPose is still copied, but
            // the status does not mark it valid.
            if ((aimState.Status & HandTrackingAimFlagsFB.PointerPoseValid) > 0)
                status |= InputStateHandStatus.PointerValid;
            if ((aimState.Status & HandTrackingAimFlagsFB.DominantHand) > 0)
                status |= InputStateHandStatus.DominantHand;

            Status = status;
        }
    }

    /// <summary>
    /// InteractionProfile is a handle value written by the runtime; it is zero in Default.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct InteractionProfileState
    {
        public StructureType Type;
        public IntPtr Next;
        public IntPtr InteractionProfile;

        public static readonly InteractionProfileState Default = new InteractionProfileState
        {
            Type = StructureType.InteractionProfileState,
        };
    }

    /// <summary>
    /// TrackedKeyboardId is a ulong of the same type as the id in KeyboardTrackingDescription.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct KeyboardSpaceCreateInfo
    {
        public StructureType Type;
        public IntPtr Next;
        public ulong TrackedKeyboardId;

        public static readonly KeyboardSpaceCreateInfo Default = new KeyboardSpaceCreateInfo
        {
            Type = StructureType.KeyboardSpaceCreateInfoFB,
        };
    }

    /// <summary>
    /// Plain record with no Type or Next field. Its 128-byte NamePtr is public, and Name reads it
    /// up to the first zero byte.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct KeyboardTrackingDescription
    {
        public ulong TrackedKeyboardId;
        public Vector3 Size;
        public KeyboardTrackingFlags Flags;
        public unsafe fixed sbyte NamePtr[128];

        public unsafe string Name
        {
            get
            {
                fixed (sbyte* buf = NamePtr)
                {
                    if ((IntPtr)buf == IntPtr.Zero)
                        return null;
                    return new string(buf);
                }
            }
        }
    }

    public struct KeyboardTrackingQuery
    {
        public StructureType Type;
        public IntPtr Next;
        /// <summary>
        /// Flags is the only query setting; Default leaves it zero.
        /// </summary>
        public KeyboardTrackingQueryFlags Flags;

        public static readonly KeyboardTrackingQuery Default = new KeyboardTrackingQuery
        {
            Type = StructureType.KeyboardTrackingQueryFB,
        };
    }

    public struct PassthroughCreateInfoFB
    {
        public StructureType Type;
        public IntPtr Next;
        /// <summary>
        /// Flags is the only setting; Default leaves it zero.
        /// </summary>
        public PassthroughFlagsFB Flags;

        public static readonly PassthroughCreateInfoFB Default = new PassthroughCreateInfoFB
        {
            Type = StructureType.PassthroughCreateInfoFB,
        };
    }

    public struct PassthroughLayerCreateInfoFB
    {
        public StructureType Type;
        public IntPtr Next;
        /// <summary>
        /// Holds the handle of a passthrough object together with Flags and Purpose.
        /// </summary>
        public IntPtr Passthrough;
        public PassthroughFlagsFB Flags;
        public PassthroughLayerPurposeFB Purpose;

        public static readonly PassthroughLayerCreateInfoFB Default = new PassthroughLayerCreateInfoFB
        {
            Type = StructureType.PassthroughLayerCreateInfoFB,
        };
    }

    /// <summary>
    /// Default leaves TextureOpacityFactor zero and all four EdgeColor components zero.
    /// </summary>
    public struct PassthroughStyleFB
    {
        public StructureType Type;
        public IntPtr Next;
        public float TextureOpacityFactor;
        public Color4 EdgeColor;

        public static readonly PassthroughStyleFB Default = new PassthroughStyleFB
        {
            Type = StructureType.PassthroughStyleFB,
        };
    }

    /// <summary>
    /// Carries both a uint and a float value side by side, together with CounterFlags and
    /// CounterUnit.
    /// </summary>
    public struct PerformanceMetricsCounterMETA
    {
        public StructureType Type;
        public IntPtr Next;
        public PerformanceMetricsCounterFlagsMETA CounterFlags;
        public PerformanceMetricsCounterUnitMETA CounterUnit;
        public uint UIntValue;
        public float FloatValue;


        public static readonly PerformanceMetricsCounterMETA Default = new PerformanceMetricsCounterMETA
        {
            Type = StructureType.PerformanceMetricsCounterMETA,
        };
    }

    /// <summary>
    /// Capacity/count pair for raw bytes at Buffer. With BufferCapacityInput set to 0, the needed
    /// size comes back in BufferCountOutput.
    /// </summary>
    public struct RenderModelBufferFB
    {
        public StructureType Type;
        public IntPtr Next;
        public int BufferCapacityInput;
        public int BufferCountOutput;
        public unsafe byte* Buffer;

        public static readonly RenderModelBufferFB Default = new RenderModelBufferFB
        {
            Type = StructureType.RenderModelBufferFB,
        };
    }

    public struct RenderModelLoadInfoFB
    {
        public StructureType Type;
        public IntPtr Next;
        /// <summary>
        /// ModelKey is an IntPtr, the same type as RenderModelPropertiesFB.ModelKey.
        /// </summary>
        public IntPtr ModelKey;

        public static readonly RenderModelLoadInfoFB Default = new RenderModelLoadInfoFB
        {
            Type = StructureType.RenderModelLoadInfoFB,
        };
    }

    public struct RenderModelPathInfoFB
    {
        /// <summary>
        /// These constants are string forms, but Path below is an IntPtr, so none of them can be
        /// stored in it as is.
        /// </summary>
        public const string LeftControllerModelPath = "/model_fb/controller/left";
        public const string RightControllerModelPath = "/model_fb/controller/right";
        public const string LocalKeyboardModelPath = "/model_fb/keyboard/local";
        public const string RemoteKeyboardModelPath = "/model_fb/keyboard/remote";

        public StructureType Type;
        public IntPtr Next;
        public IntPtr Path;

        public static readonly RenderModelPathInfoFB Default = new RenderModelPathInfoFB
        {
            Type = StructureType.RenderModelPathInfoFB,
        };
    }

    public struct RenderModelPropertiesFB
    {
        public StructureType Type;
        public IntPtr Next;
        public uint VendorId;
        /// <summary>
        /// 64-byte inline name, read by ModelName up to its first zero byte.
        /// </summary>
        private unsafe fixed sbyte _modelName[64];
        public IntPtr ModelKey;
        public uint ModelVersion;
        public RenderModelFlagsFB Flags;

        public static readonly RenderModelPropertiesFB Default = new RenderModelPropertiesFB
        {
            Type = StructureType.RenderModelPropertiesFB,
        };

        public unsafe string ModelName
        {
            get
            {
                fixed (sbyte* buf = _modelName)
                {
                    if ((IntPtr)buf == IntPtr.Zero)
                        return null;
                    return new string(buf);
                }
            }
        }
    }

    /// <summary>
    /// FloorUuid and CeilingUuid are single Guids. Walls use the capacity/output pair with a
    /// caller-allocated array of Guids at WallUuids.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RoomLayout
    {
        public StructureType Type;
        public IntPtr Next;
        public Guid FloorUuid;
        public Guid CeilingUuid;
        public int WallUuidCapacityInput;
        public int WallUuidCapacityOutput;
        public unsafe Guid* WallUuids;

        public static readonly RoomLayout Default = new RoomLayout
        {
            Type = StructureType.RoomLayout,
        };
    }

    /// <summary>
    /// Comma-separated text arrives in Buffer under the capacity/count pattern, and GetLabels turns
    /// it into an array.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SemanticLabels
    {
        public StructureType Type;
        public IntPtr Next;
        public int BufferCapacityInput;
        public int BufferCountOutput;
        public unsafe sbyte* Buffer;

        /// <summary>
        /// Reads Buffer, 8-bit text as the runtime writes it, up to its first zero byte and splits on commas. Example: "FLOOR,WALL" gives
        /// two entries. Empty text gives one empty entry, and the method does not look at
        /// bufferCountOutput.
        /// </summary>
        public unsafe string[] GetLabels()
        {
            // Split keeps empty pieces, so "A,,B" gives three entries with an empty middle one.
            string fullLabels = new string(Buffer);
            return fullLabels.Split(new char[] { ',' });
        }

        public static readonly SemanticLabels Default = new SemanticLabels
        {
            Type = StructureType.SemanticLabels,
        };
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SemanticLabelsSupportInfo
    {
        public StructureType Type;
        public IntPtr Next;
        public SemanticLabelsSupportFlags Flags;
        /// <summary>
        /// RecognizedLabels is a managed string field, unlike the sbyte pointer used in
        /// SemanticLabels.
        /// </summary>
        public string RecognizedLabels;

        public static readonly SemanticLabelsSupportInfo Default = new SemanticLabelsSupportInfo
        {
            Type = StructureType.SemanticLabelsSupportInfo,
        };
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SessionBeginInfo
    {
        public StructureType Type;
        public IntPtr Next;
        public ViewConfigurationType PrimaryViewConfigurationType;

        /// <summary>
        /// Sets Type and Next itself instead of offering a Default copy. A parameterless new
        /// SessionBeginInfo() would leave Type zero.
        /// </summary>
        public SessionBeginInfo(ViewConfigurationType primaryViewConfigurationType)
        {
            Type = StructureType.SessionBeginInfo;
            Next = IntPtr.Zero;
            PrimaryViewConfigurationType = primaryViewConfigurationType;
        }
    }

    public struct SimultaneousHandsAndControllersTrackingPauseInfoMETA
    {
        public StructureType Type;
        public IntPtr Next;

        /// <summary>
        /// Tag-only struct; copying Default is all it needs.
        /// </summary>
        public static readonly SimultaneousHandsAndControllersTrackingPauseInfoMETA Default = new SimultaneousHandsAndControllersTrackingPauseInfoMETA
        {
            Type = StructureType.SimultaneousHandsAndControllersTrackingPauseInfoMETA,
        };
    }

    public struct SimultaneousHandsAndControllersTrackingResumeInfoMETA
    {
        public StructureType Type;
        public IntPtr Next;

        /// <summary>
        /// Tag-only struct, the resume counterpart of the pause info above.
        /// </summary>
        public static readonly SimultaneousHandsAndControllersTrackingResumeInfoMETA Default = new SimultaneousHandsAndControllersTrackingResumeInfoMETA
        {
            Type = StructureType.SimultaneousHandsAndControllersTrackingResumeInfoMETA,
        };
    }

    public struct SpaceComponentFilterInfo
    {
        /// <summary>
        /// Header is the first field, so a pointer to this struct also points at a valid
        /// SpaceFilterBaseHeader, the type SpaceDiscoveryInfo.Filters uses.
        /// </summary>
        public SpaceFilterBaseHeader Header;
        public SpaceComponentType ComponentType;

        /// <summary>
        /// Default sets the tag inside Header, because this struct has no Type field of its own.
        /// </summary>
        public static readonly SpaceComponentFilterInfo Default = new SpaceComponentFilterInfo
        {
            Header = new SpaceFilterBaseHeader
            {
                Type = StructureType.SpaceComponentFilterInfo,
            },
        };
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SpaceComponentStatus
    {
        public StructureType Type;
        public IntPtr Next;
        /// <summary>
        /// Enabled and ChangePending are bools written by the runtime.
        /// </summary>
        public bool Enabled;
        public bool ChangePending;

        public static readonly SpaceComponentStatus Default = new SpaceComponentStatus
        {
            Type = StructureType.SpaceComponentStatus,
        };
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SpaceComponentStatusSetInfo
    {
        public StructureType Type;
        public IntPtr Next;
        public SpaceComponentType ComponentType;
        public bool Enabled;
        /// <summary>
        /// Duration is a long carried alongside ComponentType and Enabled; this code sets no value
        /// for it beyond zero in Default.
        /// </summary>
        public long Duration;

        public static readonly SpaceComponentStatusSetInfo Default = new SpaceComponentStatusSetInfo
        {
            Type = StructureType.SpaceComponentStatusSetInfo,
        };
    }

    public struct SpaceDiscoveryInfo
    {
        public StructureType Type;
        public IntPtr Next;
        /// <summary>
        /// FilterCount gives how many filters Filters refers to; it is zero in Default.
        /// </summary>
        public int FilterCount;
        public unsafe SpaceFilterBaseHeader* Filters;

        public static readonly SpaceDiscoveryInfo Default = new SpaceDiscoveryInfo
        {
            Type = StructureType.SpaceDiscoveryInfo,
        };
    }
}
