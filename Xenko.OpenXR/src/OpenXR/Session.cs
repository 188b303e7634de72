/*
 * Wraps one native OpenXR session handle: the constructor creates the head, local and stage
 * reference spaces and attaches the controller action set, then starts every optional tracking
 * feature the runtime supports. State changes from outside begin or end the native session. Each
 * frame, callers run WaitFrame, BeginFrame (which also refreshes metrics and boundary visibility),
 * SyncActions and the locate methods, passing the predicted display time from WaitFrame. Each
 * feature (body, eye, face and hand tracking, passthrough, performance metrics, spatial anchors)
 * binds its extension functions through XR.GetInstanceProcAddr into delegate fields and keeps a
 * native handle, where zero means absent. Dispose shuts features down before destroying the spaces
 * and the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;

using Xenko.Core.Mathematics;
using CyveRel.Core;
using CyveRel.Interfaces;

namespace Xenko.OpenXR
{
	public sealed partial class Session : IDisposable
	{
		/// <summary>
		/// Each delegate type below is the signature that XR.GetInstanceProcAddr&lt;T&gt; binds an
		/// extension entry point to. Cdecl matches the calling convention of the DllImport
		/// declarations further down, so the marshalled arguments line up with the native function.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrCreateBodyTrackerBD(IntPtr session, ref BodyTrackerCreateInfoBD createInfo, out IntPtr bodyTracker);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrCreateBodyTrackerFB(IntPtr session, ref BodyTrackerCreateInfoFB createInfo, out IntPtr bodyTracker);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrCreateDynamicObjectTrackerMETA(IntPtr session, ref DynamicObjectTrackerCreateInfo createInfo, out IntPtr dynamicObjectTracker);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrCreateEyeTrackerANDROID(IntPtr session, ref EyeTrackerCreateInfoANDROID createInfo, out IntPtr eyeTracker);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrCreateEyeTrackerFB(IntPtr session, ref EyeTrackerCreateInfo createInfo, out IntPtr eyeTracker);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrCreateFaceTracker2FB(IntPtr session, ref FaceTrackerCreateInfo2 createInfo, out IntPtr faceTracker);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrCreateFaceTrackerANDROID(IntPtr session, ref FaceTrackerCreateInfoANDROID createInfo, out IntPtr faceTracker);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrCreateFaceTrackerFB(IntPtr session, ref FaceTrackerCreateInfo createInfo, out IntPtr faceTracker);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrCreateGeometryInstanceFB(IntPtr session, ref GeometryInstanceCreateInfoFB createInfo, out IntPtr geometryInstance);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrCreateHandTrackerEXT(IntPtr session, ref HandTrackerCreateInfoEXT createInfo, out IntPtr handTracker);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrCreatePassthroughFB(IntPtr session, ref PassthroughCreateInfoFB createInfo, out IntPtr passthrough);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrCreatePassthroughLayerFB(IntPtr session, ref PassthroughLayerCreateInfoFB createInfo, out IntPtr layer);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrCreateSpatialAnchorFB(IntPtr session, ref SpatialAnchorCreateInfo info, out IntPtr requestId);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrCreateTriangleMeshFB(IntPtr session, ref TriangleMeshCreateInfoFB createInfo, out IntPtr triangleMeshInstance);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrDestroyBodyTrackerBD(IntPtr bodyTracker);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrDestroyBodyTrackerFB(IntPtr bodyTracker);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrDestroyDynamicObjectTrackerMETA(IntPtr dynamicObjectTracker);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrDestroyEyeTrackerANDROID(IntPtr eyeTracker);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrDestroyEyeTrackerFB(IntPtr eyeTracker);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrDestroyFaceTracker2FB(IntPtr faceTracker);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrDestroyFaceTrackerANDROID(IntPtr faceTracker);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrDestroyFaceTrackerFB(IntPtr faceTracker);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrDestroyGeometryInstanceFB(IntPtr geometryInstance);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrDestroyHandTrackerEXT(IntPtr handTracker);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrDestroyPassthroughFB(IntPtr passthrough);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrDestroyPassthroughLayerFB(IntPtr layer);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrDestroyTriangleMeshFB(IntPtr meshInstance);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrDiscoverSpacesMETA(IntPtr session, ref SpaceDiscoveryInfo info, out IntPtr requestId);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrEnumerateDisplayRefreshRatesFB(IntPtr session, int capacity, out int count, float[] displayRefreshRates);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private unsafe delegate Result xrEnumerateSpaceSupportedComponentsFB(IntPtr space, ushort componentTypeCapacityInput, ref ushort componentTypeCapacityOutput, SpaceComponentType* componentTypes);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrEraseSpacesMETA(IntPtr session, ref SpacesEraseInfo info, out IntPtr requestId);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrGeometryInstanceSetTransformFB(IntPtr instance, ref GeometryInstanceTransformFB transform);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrGetBodySkeletonFB(IntPtr bodyTracker, ref BodySkeletonFB skeleton);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrGetCoarseTrackingEyesInfoANDROID(IntPtr eyeTracker, ref EyesGetInfo getInfo, ref Eyes eyes);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrGetEyeGazesFB(IntPtr eyeTracker, ref EyeGazesInfo gazeInfo, ref EyeGazes eyeGazes);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrGetFaceCalibrationStateANDROID(IntPtr faceTracker, out bool isFaceCalibrated);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrGetFaceExpressionWeights2FB(IntPtr faceTracker, ref FaceExpressionInfo2 expressionInfo, ref FaceExpressionWeights2 expressionWeights);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrGetFaceExpressionWeightsFB(IntPtr faceTracker, ref FaceExpressionInfo expressionInfo, ref FaceExpressionWeights expressionWeights);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrGetFaceStateANDROID(IntPtr faceTracker, ref FaceStateGetInfo getInfo, ref FaceState faceState);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrGetFineTrackingEyesInfoANDROID(IntPtr eyeTracker, ref EyesGetInfo getInfo, ref Eyes eyes);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrGetHandMeshFB(IntPtr handTracker, ref HandTrackingMeshFB mesh);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrGetSpaceBoundary2DFB(IntPtr session, IntPtr space, out Boundary2D boundary2DOutput);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrGetSpaceBoundingBox2DFB(IntPtr session, IntPtr space, out RectangleF boundingBox2DOutput);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrGetSpaceBoundingBox3DFB(IntPtr session, IntPtr space, out Rect3Df boundingBox3DOutput);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrGetSpaceComponentStatusFB(IntPtr space, SpaceComponentType componentType, out SpaceComponentStatus status);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private unsafe delegate Result xrGetSpaceDynamicObjectDataMETA(IntPtr session, IntPtr space, DynamicObjectData* dynamicObjectDataOutput);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrGetSpaceRoomLayoutFB(IntPtr session, IntPtr space, out RoomLayout roomLayoutOutput);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrGetSpaceSemanticLabelsFB(IntPtr session, IntPtr space, ref SemanticLabels semanticLabelsOutput);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrGetSpaceUuidFB(IntPtr space, out Guid uuid);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrLocateBodyJointsBD(IntPtr bodyTracker, ref BodyJointsLocateInfo locateInfo, ref BodyJointLocationsBD jointsLocations);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrLocateBodyJointsFB(IntPtr bodyTracker, ref BodyJointsLocateInfo locateInfo, ref BodyJointLocationsFB jointsLocations);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrLocateHandJointsEXT(IntPtr handTracker, ref HandJointsLocateInfoEXT locateInfo, ref HandJointLocationsEXT locations);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrPassthroughLayerPauseFB(IntPtr layer);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrPassthroughLayerResumeFB(IntPtr layer);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrPassthroughLayerSetStyleFB(IntPtr layer, ref PassthroughStyleFB style);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrPassthroughPauseFB(IntPtr passthrough);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrPassthroughStartFB(IntPtr passthrough);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrPerfSettingsSetPerformanceLevelEXT(IntPtr session, PerfSettingsDomain domain, PerfSettingsLevel level);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrQueryPerformanceMetricsCounterMETA(IntPtr session, IntPtr counterPath, ref PerformanceMetricsCounterMETA counter);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrQuerySpacesFB(IntPtr session, ref SpaceQueryInfoBaseHeader info, out IntPtr requestId);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrRequestBodyTrackingFidelityMETA(IntPtr bodyTracker, BodyTrackingFidelity fidelity);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrRequestBoundaryVisibilityMETA(IntPtr session, BoundaryVisibility visibility);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrRequestDisplayRefreshRateFB(IntPtr session, float refreshRate);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrResetBodyTrackingCalibrationMETA(IntPtr bodyTracker);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrRetrieveSpaceDiscoveryResultsMETA(IntPtr session, IntPtr requestId, ref SpaceDiscoveryResults results);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrRetrieveSpaceQueryResultsFB(IntPtr session, IntPtr requestId, ref SpaceQueryResults results);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrSaveSpacesMETA(IntPtr session, ref SpacesSaveInfo info, out IntPtr requestId);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrSetColorSpaceFB(IntPtr session, ColorSpaceFB colorSpace);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrSetDynamicObjectTrackedClassesMETA(IntPtr dynamicObjectTracker, ref DynamicObjectTrackedClassesSetInfo setInfo);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrSetPerformanceMetricsStateMETA(IntPtr session, ref PerformanceMetricsStateMETA state);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrSetSpaceComponentStatusFB(IntPtr space, ref SpaceComponentStatusSetInfo info, out IntPtr requestId);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate Result xrSuggestBodyTrackingCalibrationOverrideMETA(IntPtr bodyTracker, ref BodyTrackingCalibrationInfoMETA calibrationInfo);
		
		/// <summary>
		/// The body tracking function pointers are instance fields, unlike the static ones of the
		/// other features. They are bound once per Session, the first time InitializeBodyTracking
		/// takes the matching platform branch.
		/// </summary>
		private xrCreateBodyTrackerFB _createBodyTracker;
		private xrDestroyBodyTrackerFB _destroyBodyTracker;
		private xrLocateBodyJointsFB _locateBodyJoints;
		private xrGetBodySkeletonFB _getBodySkeleton;
		private xrRequestBodyTrackingFidelityMETA _requestBodyTrackingFidelity;
		private xrSuggestBodyTrackingCalibrationOverrideMETA _suggestBodyTrackingCalibrationOverride;
		private xrCreateBodyTrackerBD _createBodyTrackerBD;
		private xrDestroyBodyTrackerBD _destroyBodyTrackerBD;
		private xrLocateBodyJointsBD _locateBodyJointsBD;
		
		/// <summary>
		/// Native body tracker handle. Zero means no tracker, and every body method checks for zero
		/// before calling native code.
		/// </summary>
		private IntPtr _bodyTracker;
		/// <summary>
		/// SkeletonChangedCount from the last successful TryGetBodyInfo. TryGetBodyInfo fetches the
		/// skeleton again only when the runtime reports a different value.
		/// </summary>
		private int _lastSkeletonChangedCount;
		/// <summary>
		/// Buffer of 24 locations that the Platform.Pico tracker writes into. TryGetBodyJoints
		/// copies from it into the caller's array.
		/// </summary>
		private BodyJointLocation[] _picoBodyJoints;
		
		/// <summary>
		/// Backing field for State. Only the State setter writes it, so every real change goes
		/// through OnStateChanged.
		/// </summary>
		private SessionState _state;
		/// <summary>
		/// Bounds last reported by TryGetUpdatedBoundaryData. It is compared with each new query so
		/// that only changes produce data.
		/// </summary>
		private Size2F _bounds;
		private bool _isUserPresent;
		
		/// <summary>
		/// Core session functions are linked directly from XR.LibName, while extension functions
		/// come from the delegate fields bound at run time.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport(XR.LibName, CallingConvention = CallingConvention.Cdecl)]
		private static extern Result xrDestroySession(IntPtr session);

		[SuppressUnmanagedCodeSecurity]
		[DllImport(XR.LibName, CallingConvention = CallingConvention.Cdecl)]
		private static extern Result xrBeginSession(IntPtr session, ref SessionBeginInfo beginInfo);

		[SuppressUnmanagedCodeSecurity]
		[DllImport(XR.LibName, CallingConvention = CallingConvention.Cdecl)]
		private static extern Result xrEndSession(IntPtr session);

		[SuppressUnmanagedCodeSecurity]
		[DllImport(XR.LibName, CallingConvention = CallingConvention.Cdecl)]
		private static unsafe extern Result xrEnumerateReferenceSpaces(IntPtr session, int capacity, out int count, ReferenceSpaceType* spaces);

		[SuppressUnmanagedCodeSecurity]
		[DllImport(XR.LibName, CallingConvention = CallingConvention.Cdecl)]
		private static extern Result xrCreateReferenceSpace(IntPtr session, ref ReferenceSpaceCreateInfo createInfo, out IntPtr space);

		[SuppressUnmanagedCodeSecurity]
		[DllImport(XR.LibName, CallingConvention = CallingConvention.Cdecl)]
		private static extern Result xrDestroySpace(IntPtr space);

		/// <summary>
		/// The frame wait info is passed as IntPtr.Zero, so the runtime uses its defaults.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport(XR.LibName, CallingConvention = CallingConvention.Cdecl)]
		private static extern Result xrWaitFrame(IntPtr session, IntPtr frameWaitInfo, ref FrameState frameState);

		[SuppressUnmanagedCodeSecurity]
		[DllImport(XR.LibName, CallingConvention = CallingConvention.Cdecl)]
		private static extern Result xrBeginFrame(IntPtr session, IntPtr frameBeginInfo);

		[SuppressUnmanagedCodeSecurity]
		[DllImport(XR.LibName, CallingConvention = CallingConvention.Cdecl)]
		private static extern Result xrEndFrame(IntPtr session, ref FrameEndInfo frameEndInfo);

		[SuppressUnmanagedCodeSecurity]
		[DllImport(XR.LibName, CallingConvention = CallingConvention.Cdecl)]
		private static extern Result xrLocateSpace(IntPtr space, IntPtr baseSpace, long time, ref SpaceLocation location);

		/// <summary>
		/// The caller passes the view capacity in and receives in count how many views the runtime
		/// wrote.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport(XR.LibName, CallingConvention = CallingConvention.Cdecl)]
		private static extern unsafe Result xrLocateViews(IntPtr session, ref ViewLocateInfo viewLocateInfo, ref ViewState viewState, int capacity, out int count, View* views);

		[SuppressUnmanagedCodeSecurity]
		[DllImport(XR.LibName, CallingConvention = CallingConvention.Cdecl)]
		private static extern Result xrAttachSessionActionSets(IntPtr session, ref SessionActionSetsAttachInfo attachInfo);

		[SuppressUnmanagedCodeSecurity]
		[DllImport(XR.LibName, CallingConvention = CallingConvention.Cdecl)]
		private static extern Result xrSyncActions(IntPtr session, ref ActionsSyncInfo attachInfo);

		[SuppressUnmanagedCodeSecurity]
		[DllImport(XR.LibName, CallingConvention = CallingConvention.Cdecl)]
		private static extern Result xrApplyHapticFeedback(IntPtr session, ref HapticActionInfo hapticActionInfo, ref HapticVibration hapticFeedback);

		/// <summary>
		/// Reports the width and height of the play area rectangle for the given reference space
		/// type.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport(XR.LibName, CallingConvention = CallingConvention.Cdecl)]
		private static extern Result xrGetReferenceSpaceBoundsRect(IntPtr session, ReferenceSpaceType referenceSpaceType, out Size2F bounds);

		/// <summary>
		/// Creates a body tracker if either body tracking extension is present. Platform.Pico takes
		/// its own extension path, and any other platform takes the FB path with optional fidelity
		/// and calibration extras. Without either extension it returns at once and leaves
		/// _bodyTracker as it was.
		/// </summary>
		public void InitializeBodyTracking()
		{
			if (!XR.IsExtensionSupported(Extension.XR_FB_body_tracking) && !XR.IsExtensionSupported(Extension.XR_BD_body_tracking))
				return;
			
			// A tracker made earlier (the presence setter makes one) is replaced, not leaked.
			ShutdownBodyTracking();
			
			// Platform.Pico uses the BD functions and a fixed 24-joint layout. TryGetBodyJoints
			// later maps that layout into the FB-shaped array the caller expects.
			if (XR.Platform == Platform.Pico)
			{
				// The three BD functions are bound together, so a null create pointer means none
				// of them is bound yet.
				if (_createBodyTrackerBD == null)
				{
					_createBodyTrackerBD = XR.GetInstanceProcAddr<xrCreateBodyTrackerBD>();
					_destroyBodyTrackerBD = XR.GetInstanceProcAddr<xrDestroyBodyTrackerBD>();
					_locateBodyJointsBD = XR.GetInstanceProcAddr<xrLocateBodyJointsBD>();
				}
				
				var createInfo = BodyTrackerCreateInfoBD.Default;
				createInfo.JointSet = BodyJointSetBD.BodyFullStar;
				// The buffer size must equal the JointCount of 24 passed in TryGetBodyJoints. The
				// native call writes that many entries into this array.
				_picoBodyJoints = new BodyJointLocation[24];
				
                _createBodyTrackerBD(NativePointer, ref createInfo, out _bodyTracker).CheckError();
				
				// Resetting the count to 0 makes the next TryGetBodyInfo fetch the skeleton
				// whenever the runtime reports a nonzero SkeletonChangedCount.
				_lastSkeletonChangedCount = 0;
				
				return;
			}
			
			// FB binding happens once. The fidelity and calibration pointers stay null when their
			// extensions are missing, and later code tests them for null.
			if (_createBodyTracker == null)
			{
				_createBodyTracker = XR.GetInstanceProcAddr<xrCreateBodyTrackerFB>();
				_destroyBodyTracker = XR.GetInstanceProcAddr<xrDestroyBodyTrackerFB>();
				_locateBodyJoints = XR.GetInstanceProcAddr<xrLocateBodyJointsFB>();
				_getBodySkeleton = XR.GetInstanceProcAddr<xrGetBodySkeletonFB>();
				
				if (XR.IsExtensionSupported(Extension.XR_META_body_tracking_fidelity))
					_requestBodyTrackingFidelity = XR.GetInstanceProcAddr<xrRequestBodyTrackingFidelityMETA>();
				
				if (XR.IsExtensionSupported(Extension.XR_META_body_tracking_calibration))
					_suggestBodyTrackingCalibrationOverride = XR.GetInstanceProcAddr<xrSuggestBodyTrackingCalibrationOverrideMETA>();
			}
			
			var create = BodyTrackerCreateInfoFB.Default;
			// The larger full-body joint set is requested only when its extension exists.
			// Otherwise the default set is used, so the caller's joint buffer size depends on this
			// choice.
			create.BodyJointSet = XR.IsExtensionSupported(Extension.XR_META_body_tracking_full_body) ? BodyJointSet.FullBodyMeta : BodyJointSet.Default;
			
            _createBodyTracker(NativePointer, ref create, out _bodyTracker).CheckError();

			// High fidelity is requested only when the fidelity extension bound its function.
			if (_requestBodyTrackingFidelity != null)
				_requestBodyTrackingFidelity(_bodyTracker, BodyTrackingFidelity.High);
			
			_lastSkeletonChangedCount = 0;
		}
		
		/// <summary>
		/// Destroys the body tracker with the destroy function from the same platform branch that
		/// created it, then zeroes the handle. Repeated calls do nothing.
		/// </summary>
		public void ShutdownBodyTracking()
		{
			if (_bodyTracker != IntPtr.Zero)
			{
				if (XR.Platform == Platform.Pico)
					_destroyBodyTrackerBD(_bodyTracker);
				else
					_destroyBodyTracker(_bodyTracker);
				
				_bodyTracker = IntPtr.Zero;
			}
		}
		
		/// <summary>
		/// Locates body joints at the given time in CurrentSpace and writes them into the caller's
		/// struct. On the FB path the runtime fills the struct directly. On Platform.Pico the 24 BD
		/// joints are scattered into FB-layout slots, so the caller's JointLocations pointer must
		/// reach at least index 82. It returns false when there is no tracker.
		/// </summary>
		public unsafe bool TryGetBodyJoints(long time, ref BodyJointLocationsFB bodyJointLocations)
		{
			if (_bodyTracker == IntPtr.Zero)
				return false;
			
			if (XR.Platform == Platform.Pico)
			{
				var success = false;
				// The Type field tells the runtime which struct layout this is. The BD and FB
				// paths share one C# struct but set different structure types.
				var info = new BodyJointsLocateInfo
				{
					Type = StructureType.BodyJointsLocateInfoBD,
					Space = CurrentSpace,
					Time = time,
				};
				
                var locations = BodyJointLocationsBD.Default;

				// The managed array is pinned only while the native call writes into it. The
				// pointer stored in locations is not used after the fixed block ends.
				fixed (BodyJointLocation* picoBodyJointsPointer = _picoBodyJoints)
				{
					locations.JointCount = 24;
					locations.JointLocations = picoBodyJointsPointer;
					success = _locateBodyJointsBD(_bodyTracker, ref info, ref locations).Succeeded();
				}
				
				// Data is copied out only when the runtime reports every joint pose as tracked.
				// Otherwise the method returns false and the caller's buffer stays as it was.
				if (locations.AllJointPosesTracked)
				{
					// Platform.Pico has no confidence or skeleton counter, so fixed values are
					// used. SkeletonChangedCount 0 equals the count reset at tracker creation, so
					// TryGetBodyInfo never asks for a skeleton on this platform.
					bodyJointLocations.Confidence = 1;
					bodyJointLocations.SkeletonChangedCount = 0;
					bodyJointLocations.Time = time;
					
					// Loop index i is the BD joint index. Each case writes that joint into one
					// fixed slot of the FB-layout array, for example BD LeftHip into slot 70 and
					// BD RightHand into slot 44. Slots that no case names keep whatever the caller
					// had there.
					for (var i = 0; i < 24; i++)
					{
						var jointLocation = _picoBodyJoints[i];

						switch ((BodyJointBD)i)
						{
						// Pelvis is written to two slots, 0 and 1, so both FB entries that the
						// mapping gives it get the same location.
						case BodyJointBD.Pelvis:
							*bodyJointLocations.JointLocations = jointLocation;
							bodyJointLocations.JointLocations[1] = jointLocation;
							break;
						case BodyJointBD.LeftHip:
							bodyJointLocations.JointLocations[70] = jointLocation;
							break;
						case BodyJointBD.RightHip:
							bodyJointLocations.JointLocations[77] = jointLocation;
							break;
						case BodyJointBD.Spine1:
							bodyJointLocations.JointLocations[4] = jointLocation;
							break;
						case BodyJointBD.LeftKnee:
							bodyJointLocations.JointLocations[71] = jointLocation;
							break;
						case BodyJointBD.RightKnee:
							bodyJointLocations.JointLocations[78] = jointLocation;
							break;
						case BodyJointBD.Spine2:
							bodyJointLocations.JointLocations[3] = jointLocation;
							break;
						case BodyJointBD.LeftAnkle:
							bodyJointLocations.JointLocations[73] = jointLocation;
							break;
						case BodyJointBD.RightAnkle:
							bodyJointLocations.JointLocations[80] = jointLocation;
							break;
						case BodyJointBD.Spine3:
							bodyJointLocations.JointLocations[5] = jointLocation;
							break;
						case BodyJointBD.LeftFoot:
							bodyJointLocations.JointLocations[75] = jointLocation;
							break;
						case BodyJointBD.RightFoot:
							bodyJointLocations.JointLocations[82] = jointLocation;
							break;
						case BodyJointBD.Neck:
							bodyJointLocations.JointLocations[6] = jointLocation;
							break;
						case BodyJointBD.LeftCollar:
							bodyJointLocations.JointLocations[8] = jointLocation;
							break;
						case BodyJointBD.RightCollar:
							bodyJointLocations.JointLocations[13] = jointLocation;
							break;
						case BodyJointBD.Head:
							bodyJointLocations.JointLocations[7] = jointLocation;
							break;
						case BodyJointBD.LeftShoulder:
							bodyJointLocations.JointLocations[10] = jointLocation;
							break;
						case BodyJointBD.RightShoulder:
							bodyJointLocations.JointLocations[15] = jointLocation;
							break;
						case BodyJointBD.LeftElbow:
							bodyJointLocations.JointLocations[11] = jointLocation;
							break;
						case BodyJointBD.RightElbow:
							bodyJointLocations.JointLocations[16] = jointLocation;
							break;
						case BodyJointBD.LeftWrist:
							bodyJointLocations.JointLocations[19] = jointLocation;
							break;
						case BodyJointBD.RightWrist:
							bodyJointLocations.JointLocations[45] = jointLocation;
							break;
						case BodyJointBD.LeftHand:
							bodyJointLocations.JointLocations[18] = jointLocation;
							break;
						case BodyJointBD.RightHand:
							bodyJointLocations.JointLocations[44] = jointLocation;
							break;
						}
					}
					
					// The result of the native locate call is returned, even though the copy above
					// already ran.
					return success;
				}
				
				return false;
			}
			
			// On the FB path the runtime writes straight into the caller's struct, whose
			// JointLocations buffer must fit the joint set chosen at creation.
			var locateInfo = new BodyJointsLocateInfo
			{
				Type = StructureType.BodyJointsLocateInfoFB,
				Space = CurrentSpace,
				Time = time,
			};
			
			return _locateBodyJoints(_bodyTracker, ref locateInfo, ref bodyJointLocations).Succeeded();
		}
		
		/// <summary>
		/// Calls the runtime only when update is true. With update false it returns false and
		/// leaves bodySkeleton untouched, so false here does not mean the caller's earlier skeleton
		/// data is invalid.
		/// </summary>
		public bool TryGetBodySkeleton(ref BodySkeletonFB bodySkeleton, bool update)
		{
			if (_bodyTracker == IntPtr.Zero)
				return false;
			
			var updated = false;
			
			if (update)
				updated = _getBodySkeleton(_bodyTracker, ref bodySkeleton).Succeeded();
			
			return updated;
		}
		
		/// <summary>
		/// Gets the joints first, then asks for the skeleton only when the runtime's
		/// SkeletonChangedCount differs from the last one seen. For example, if the first call
		/// reports 3 (last seen 0), the skeleton is fetched and 3 is stored, and the next call with
		/// 3 skips the fetch. The result reflects only the joint query.
		/// </summary>
		public bool TryGetBodyInfo(long time, ref BodyJointLocationsFB jointLocations, ref BodySkeletonFB bodySkeleton)
		{
			var success = TryGetBodyJoints(time, ref jointLocations);
			
			if (!success)
				return false;
			
			// The result of the skeleton fetch is ignored. The stored count still moves forward on
			// the next line.
			TryGetBodySkeleton(ref bodySkeleton, jointLocations.SkeletonChangedCount != _lastSkeletonChangedCount);
			
			_lastSkeletonChangedCount = jointLocations.SkeletonChangedCount;
			
			return success;
		}

		/// <summary>
		/// The visibility the caller wants. UpdateBoundaryVisibility, run from BeginFrame, pushes
		/// it to the runtime until BoundaryVisibility matches.
		/// </summary>
		public BoundaryVisibility RequestedBoundaryVisibility { get; set; } = BoundaryVisibility.NotSuppressed;

		/// <summary>
		/// Setup order matters here. Spaces must exist before CurrentSpace points at LocalSpace,
		/// and the action set must be attached to this session before controller action spaces and
		/// input are used. Feature initializers run last because some of them read CurrentSpace or
		/// HeadSpace.
		/// </summary>
		internal unsafe Session(IntPtr ptr)
		{
			NativePointer = ptr;

			HeadSpace = CreateReferenceSpace(ReferenceSpaceType.View);
			LocalSpace = CreateReferenceSpace(ReferenceSpaceType.Local);

			DisplayRefreshRates = GetDisplayRefreshRates();

			if (IsStageSupported())
			{
				StageSpace = CreateReferenceSpace(ReferenceSpaceType.Stage);
			}
			else
			{
				var createInfo = new ReferenceSpaceCreateInfo
				{
					Type = StructureType.ReferenceSpaceCreateInfo,
					ReferenceSpaceType = ReferenceSpaceType.Local,
					PoseInReferenceSpace = Pose.Identity,
				};

				// The stage origin sits 1.675 below the local origin. GetFloorHeight, which
				// locates LocalSpace in StageSpace, then returns 1.675 on such runtimes.
				createInfo.PoseInReferenceSpace.Position.Y = -1.675f;
				xrCreateReferenceSpace(NativePointer, ref createInfo, out var space);
				StageSpace = space;
			}

			// Tracking, hand, body, anchor and geometry calls use CurrentSpace as their base. It
			// starts as the local space.
			CurrentSpace = LocalSpace;

			var activeActionSet = XR.ControllerActionSet;
			// ActionSets points at a stack local, which only has to stay valid for the attach call
			// below.
			var attachInfo = new SessionActionSetsAttachInfo
			{
				Type = StructureType.SessionActionSetsAttachInfo,
				CountActionSets = 1,
				ActionSets = new IntPtr(&activeActionSet)
			};
			xrAttachSessionActionSets(NativePointer, ref attachInfo).CheckError();

			LeftControllerSpace = XR.CreateActionSpace(NativePointer, XR.ControllerAimAction, XR.LeftHandPath);
			RightControllerSpace = XR.CreateActionSpace(NativePointer, XR.ControllerAimAction, XR.RightHandPath);

			// Without the user presence extension, no presence event will ever arrive, so the user
			// is assumed present. That runs the setter, which creates the body tracker before
			// InitializeBodyTracking below replaces it.
			if (!XR.IsExtensionSupported(Extension.XR_EXT_user_presence))
				IsUserPresent = true;

			InitializePassthrough();
			InitializePerformanceMetrics();
			InitializeHandTracking();
			InitializeFaceTracking();
			InitializeEyeTracking();
			InitializeBodyTracking();
			InitializeScene();
		}

		/// <summary>
		/// The finalizer takes the same native teardown path as Dispose, so an undisposed session
		/// still releases its handles.
		/// </summary>
		~Session()
		{
			Dispose(false);
		}

		/// <summary>
		/// Raised from OnStateChanged after any begin or end session work for the new state.
		/// </summary>
		public event EventHandler StateChanged;

		/// <summary>
		/// Raised only through OnReferenceSpaceChanging. Setting CurrentSpace does not raise it.
		/// </summary>
		public event EventHandler ReferenceSpaceChanging;

		public IntPtr NativePointer { get; private set; }

		public IntPtr CurrentSpace { get; set; }

		public IntPtr StageSpace { get; }

		public IntPtr HeadSpace { get; }

		public IntPtr LocalSpace { get; }

		public IntPtr LeftControllerSpace { get; }

		public IntPtr RightControllerSpace { get; }

		public float[] DisplayRefreshRates { get; }

		/// <summary>
		/// The internal setter ignores repeated values, so OnStateChanged runs once per real
		/// transition.
		/// </summary>
		public SessionState State
		{
			get { return _state; }
			internal set
			{
				if (value != _state)
				{
					_state = value;
					OnStateChanged(EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// A change to true destroys and recreates the body tracker. A change to false leaves any
		/// current tracker running.
		/// </summary>
		public bool IsUserPresent
		{
			get { return _isUserPresent; }
			set
			{
				if (value != _isUserPresent)
				{
					_isUserPresent = value;
					
					if (value)
					{
						ShutdownBodyTracking();
						InitializeBodyTracking();
					}
				}
			}
		}

		public bool IsRunning { get; private set; }

		public BoundaryVisibility BoundaryVisibility { get; internal set; }

		/// <summary>
		/// Maps integer levels through GetPerformanceLevel, so 0 to 3 choose a level and any other
		/// value means Boost.
		/// </summary>
		public void SetPerformanceLevels(int cpuLevel, int gpuLevel)
		{
			SetPerformanceLevels(GetPerformanceLevel(cpuLevel), GetPerformanceLevel(gpuLevel));
		}

		/// <summary>
		/// Does nothing without the performance settings extension. The function is looked up on
		/// every call rather than cached, and the CPU and GPU domains are set one after the other.
		/// </summary>
		public void SetPerformanceLevels(PerfSettingsLevel cpuLevel, PerfSettingsLevel gpuLevel)
		{
			if (XR.IsExtensionSupported(Extension.XR_EXT_performance_settings))
			{
				var xrPerfSettingsSetPerformanceLevelEXT = XR.GetInstanceProcAddr<xrPerfSettingsSetPerformanceLevelEXT>(true);
			xrPerfSettingsSetPerformanceLevelEXT(NativePointer, PerfSettingsDomain.Cpu, cpuLevel).CheckError();
			xrPerfSettingsSetPerformanceLevelEXT(NativePointer, PerfSettingsDomain.Gpu, gpuLevel).CheckError();
			}
		}

		/// <summary>
		/// Silently does nothing when the refresh rate extension is absent. The result of the
		/// request is not checked.
		/// </summary>
		public void RequestDisplayRefreshRate(float refreshRate)
		{
			if (XR.IsExtensionSupported(Extension.XR_FB_display_refresh_rate))
			{
				var xrRequestDisplayRefreshRateFB = XR.GetInstanceProcAddr<xrRequestDisplayRefreshRateFB>(true);
                xrRequestDisplayRefreshRateFB(NativePointer, refreshRate);
			}
		}

		public void SetColorSpace(ColorSpaceFB colorSpace)
		{
			if (XR.IsExtensionSupported(Extension.XR_FB_color_space))
			{
				var xrSetColorSpaceFB = XR.GetInstanceProcAddr<xrSetColorSpaceFB>(true);
                xrSetColorSpaceFB(NativePointer, colorSpace).CheckError();
			}
		}

		/// <summary>
		/// Creates a reference space with an identity pose. The returned handle belongs to the
		/// caller, because Dispose destroys only the spaces the constructor stored.
		/// </summary>
		public IntPtr CreateReferenceSpace(ReferenceSpaceType type)
		{
			var createInfo = new ReferenceSpaceCreateInfo
			{
				Type = StructureType.ReferenceSpaceCreateInfo,
				ReferenceSpaceType = type,
				PoseInReferenceSpace = Pose.Identity,
			};

			xrCreateReferenceSpace(NativePointer, ref createInfo, out var space);
			return space;
		}

		/// <summary>
		/// Blocks until the runtime says to start the next frame. It gives back the predicted
		/// display time to pass to the locate methods, and returns whether the frame should be
		/// rendered.
		/// </summary>
		public bool WaitFrame(out long predictedDisplayTime)
		{
			var frameState = FrameState.Default;

			xrWaitFrame(NativePointer, IntPtr.Zero, ref frameState);

			predictedDisplayTime = frameState.PredictedDisplayTime;

			return frameState.ShouldRender;
		}

		/// <summary>
		/// Must follow WaitFrame. Each frame, after the native begin, the performance counters and
		/// the boundary visibility request are also refreshed.
		/// </summary>
		public void BeginFrame()
		{
			xrBeginFrame(NativePointer, IntPtr.Zero).CheckError();
			UpdateMetrics();
			UpdateBoundaryVisibility();
		}

		/// <summary>
		/// Locates the head in CurrentSpace, with velocity chained through Next, then locates the
		/// two stereo views relative to HeadSpace. Each head-relative view pose is combined with
		/// the head pose to give the eye pose in CurrentSpace, and from it the view matrix. The
		/// projection is built from each view's field of view with 0.02 and 0.0 as the clip
		/// arguments.
		/// </summary>
		public unsafe Tracking2 GetPredictedTracking(long time)
		{
			var headVelocity = SpaceVelocity.Default;
			var headLocation = SpaceLocation.Default;

			// The velocity struct is a stack local, and its address in Next is valid only inside
			// this method.
			headLocation.Next = new IntPtr(&headVelocity);

			xrLocateSpace(HeadSpace, CurrentSpace, time, ref headLocation);

			var viewLocateInfo = new ViewLocateInfo(ViewConfigurationType.PrimaryStereo, time, HeadSpace);

			var viewState = ViewState.Default;

			// Room for exactly the two PrimaryStereo views. Each gets its structure type set so
			// the runtime accepts the array.
			var views = stackalloc View[2];
			views[0].Type = StructureType.View;
			views[1].Type = StructureType.View;

			xrLocateViews(NativePointer, ref viewLocateInfo, ref viewState, 2, out _, views);

			var tracking = new Tracking2
			{
				HeadPose =
				{
					Pose = headLocation.Pose,
					LinearVelocity = headVelocity.LinearVelocity,
					AngularVelocity = headVelocity.AngularVelocity
				},
				FovLeft = views[0].Fov
			};

			tracking.ProjectionMatrixLeft = XR.CreateProjection(tracking.FovLeft, 0.02f, 0.0f);
			Pose.Multiply(ref views[0].Pose, ref headLocation.Pose, out tracking.PoseLeft);
			tracking.PoseLeft.GetViewMatrix(out tracking.ViewMatrixLeft);

			tracking.FovRight = views[1].Fov;
			tracking.ProjectionMatrixRight = XR.CreateProjection(tracking.FovRight, 0.02f, 0.0f);
			Pose.Multiply(ref views[1].Pose, ref headLocation.Pose, out tracking.PoseRight);
			tracking.PoseRight.GetViewMatrix(out tracking.ViewMatrixRight);

			return tracking;
		}

		/// <summary>
		/// Updates action state for the controller action set. Input read through
		/// GetControllerInputState reflects the most recent sync.
		/// </summary>
		public unsafe void SyncActions()
		{
			var activeActionSets = stackalloc ActiveActionSet[1];

			activeActionSets[0].ActionSet = XR.ControllerActionSet;

			var info = new ActionsSyncInfo
			{
				Type = StructureType.ActionsSyncInfo,
				CountActiveActionSets = 1,
				ActiveActionSets = new IntPtr(activeActionSets)
			};

			xrSyncActions(NativePointer, ref info).CheckError();
		}

		public bool IsControllerActive(int index)
		{
			return XR.IsControllerActive(NativePointer, index);
		}

		/// <summary>
		/// Index 0 means the left controller and any other index means the right. The pose is
		/// located in CurrentSpace. On Platform.Quest a fixed offset is applied to it, and the
		/// location flags are copied so callers can tell whether the pose is valid.
		/// </summary>
		public unsafe void GetControllerTrackingState(long displayTime, int index, out Tracking tracking)
		{
			var velocity = SpaceVelocity.Default;
			var handPoseState = SpaceLocation.Default;
			handPoseState.Next = new IntPtr(&velocity);

			xrLocateSpace(index == 0 ? LeftControllerSpace : RightControllerSpace, CurrentSpace, displayTime, ref handPoseState);

			tracking = new Tracking();

			// _controllerQuestTransform moves the pose 0.055 along Z in the controller's frame
			// before it is reported.
			if (XR.Platform == Platform.Quest)
				Pose.Multiply(ref _controllerQuestTransform, ref handPoseState.Pose, out tracking.HeadPose.Pose);
			else
				tracking.HeadPose.Pose = handPoseState.Pose;

			tracking.LocationFlags = handPoseState.LocationFlags;
			tracking.HeadPose.LinearVelocity = velocity.LinearVelocity;
			tracking.HeadPose.AngularVelocity = velocity.AngularVelocity;
		}

		public void GetControllerInputState(int index, out InputStateTouch state)
		{
			XR.GetInputStateTouch(NativePointer, index, out state);
		}

		/// <summary>
		/// Index 0 vibrates the left controller and any other index the right. Duration is in the
		/// runtime's time units, as with the other time values in this class.
		/// </summary>
		public void ApplyHapticFeedback(int index, long duration, float frequency, float amplitude)
		{
			var hapticActionInfo = index == 0 ? XR.LeftHapticActionInfo : XR.RightHapticActionInfo;

			var hapticVibration = new HapticVibration
			{
				Type = StructureType.HapticVibration,
				Duration = duration,
				Frequency = frequency,
				Amplitude = amplitude,
			};

			xrApplyHapticFeedback(NativePointer, ref hapticActionInfo, ref hapticVibration).CheckError();
		}

		public float GetFloorHeight(long time)
		{
			var location = SpaceLocation.Default;

			xrLocateSpace(LocalSpace, StageSpace, time, ref location).CheckError();

			return location.Pose.Position.Y;
		}

		public Size2F GetReferenceBoundsRect(ReferenceSpaceType referenceSpaceType)
		{
			xrGetReferenceSpaceBoundsRect(NativePointer, referenceSpaceType, out var bounds).CheckError();
			return bounds;
		}

		/// <summary>
		/// Reports the play area only when it has changed since the last report, returning true
		/// with data in that case. Empty bounds give an empty array. Other bounds give one Vector3
		/// of (Width, 0, Height) in raw bytes, so 2 by 3 gives (2, 0, 3). forceUpdate clears the
		/// cached value so non-empty bounds are reported again. If the current bounds are empty,
		/// the cleared cache already equals them and the method returns false.
		/// </summary>
		public unsafe bool TryGetUpdatedBoundaryData(bool forceUpdate, out byte[] data)
		{
			data = null;

			if (forceUpdate)
				_bounds = Size2F.Empty;

			// The stage bounds are queried when CurrentSpace is the stage space, and the local
			// bounds otherwise. A failed query returns false with data null.
			if (xrGetReferenceSpaceBoundsRect(NativePointer, CurrentSpace == StageSpace ? ReferenceSpaceType.Stage : ReferenceSpaceType.Local, out var bounds).Failed())
				return false;

			if (bounds != _bounds)
			{
				_bounds = bounds;

				if (bounds == Size2F.Empty)
				{
					data = Array.Empty<byte>();
					return true;
				}
				else
				{
					// The array holds exactly one Vector3, and it is reinterpreted through a
					// pinned pointer to write it.
					data = new byte[Marshal.SizeOf<Vector3>()];
					fixed (byte* ptr = &data[0])
					{
						var vectors = (Vector3*)ptr;

						vectors[0] = new Vector3(bounds.Width, 0.0f, bounds.Height);
						return true;
					}
				}
			}

			return false;
		}

		internal void OnReferenceSpaceChanging(EventArgs e)
		{
			ReferenceSpaceChanging?.Invoke(this, e);
		}

		/// <summary>
		/// Ready begins the native session and Stopping ends it, each only once thanks to
		/// IsRunning. Other states just forward the event. IsRunning is cleared before xrEndSession
		/// is called.
		/// </summary>
		private void OnStateChanged(EventArgs e)
		{
			if (_state == SessionState.Ready)
			{
				if (!IsRunning)
				{
					var beginInfo = new SessionBeginInfo(ViewConfigurationType.PrimaryStereo);
					xrBeginSession(NativePointer, ref beginInfo);
					IsRunning = true;
				}
			}
			else if (_state == SessionState.Stopping)
			{
				if (IsRunning)
				{
					IsRunning = false;
					xrEndSession(NativePointer);
				}
			}

			StateChanged?.Invoke(this, e);
		}

		/// <summary>
		/// Without the refresh rate extension, a single 90 is reported. With it, the two-call
		/// pattern is used: first the count with a null array, then an array of that size. A count
		/// of 0 gives an empty array.
		/// </summary>
		private float[] GetDisplayRefreshRates()
		{
			if (XR.IsExtensionSupported(Extension.XR_FB_display_refresh_rate))
			{
				var xrEnumerateDisplayRefreshRatesFB = XR.GetInstanceProcAddr<xrEnumerateDisplayRefreshRatesFB>(true);
				xrEnumerateDisplayRefreshRatesFB(NativePointer, 0, out var count, null);

				if (count == 0)
					return Array.Empty<float>();

				var refreshRates = new float[count];

				xrEnumerateDisplayRefreshRatesFB(NativePointer, count, out count, refreshRates);

				return refreshRates;
			}

			return new[] { 90.0f };
		}

		/// <inheritdoc/>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Feature handles are released first, since they belong to the session. Then the
		/// constructor's spaces and the session itself are destroyed. Zeroing NativePointer makes a
		/// second call skip the native destroys, and the feature shutdowns already do nothing once
		/// their handles are zero.
		/// </summary>
		private void Dispose(bool disposing)
		{
			ShutdownPassthrough();
			ShutdownHandTracking();
			ShutdownFaceTracking();
			ShutdownEyeTracking();
			ShutdownBodyTracking();
			ShutdownScene();
			
			if (NativePointer != IntPtr.Zero)
			{
				xrDestroySpace(HeadSpace);
				xrDestroySpace(LocalSpace);
				xrDestroySpace(StageSpace);
				xrDestroySpace(LeftControllerSpace);
				xrDestroySpace(RightControllerSpace);
				xrDestroySession(NativePointer);

				NativePointer = IntPtr.Zero;
			}
		}

        /// <summary>
        /// Maps 0 to PowerSaving, 1 to SustainedLow, 2 to SustainedHigh and 3 to Boost. Any other
        /// value, such as -1 or 7, also gives Boost.
        /// </summary>
        private static PerfSettingsLevel GetPerformanceLevel(int level)
        {
            switch (level)
            {
                case 0: return PerfSettingsLevel.PowerSaving;
                case 1: return PerfSettingsLevel.SustainedLow;
                case 2: return PerfSettingsLevel.SustainedHigh;
                case 3: return PerfSettingsLevel.Boost;
                default: return PerfSettingsLevel.Boost;
            }
        }
		
		/// <summary>
		/// A static pose with identity orientation and 0.055 on Z. GetControllerTrackingState
		/// combines it with the controller pose on Platform.Quest.
		/// </summary>
		private static Pose _controllerQuestTransform = new Pose
		{
			Orientation = Quaternion.Identity,
			Position = new Vector3(0, 0, 0.055f)
		};
		
		#region Eye tracking
		
		/// <summary>
		/// Eye tracking function pointers are static, so they are shared by every Session and bound
		/// at most once per path.
		/// </summary>
		private static xrCreateEyeTrackerFB _createEyeTracker;
		private static xrDestroyEyeTrackerFB _destroyEyeTracker;
		private static xrGetEyeGazesFB _getEyeGazes;
		private static xrCreateEyeTrackerANDROID _createEyeTrackerANDROID;
		private static xrDestroyEyeTrackerANDROID _destroyEyeTrackerANDROID;
		private static xrGetFineTrackingEyesInfoANDROID _getFineTrackingEyesInfo;
		
		/// <summary>
		/// Native eye tracker handle, where zero means none. _useAndroidEyeTracking records which
		/// path created it, so shutdown and queries use the same function family.
		/// </summary>
		private IntPtr _eyeTracker;
		private bool _useAndroidEyeTracking;
		
		/// <summary>
		/// Returns at once when neither eye tracking extension exists. On the first call the FB
		/// path wins when its extension is present, and the Android path is used only when it is
		/// not. A tracker is then created through the chosen path.
		/// </summary>
		public void InitializeEyeTracking()
		{
			if (!XR.IsExtensionSupported(Extension.XR_FB_eye_tracking_social) && !XR.IsExtensionSupported(Extension.XR_ANDROID_eye_tracking))
				return;
			
			if (_createEyeTracker == null && XR.IsExtensionSupported(Extension.XR_FB_eye_tracking_social))
			{
				_createEyeTracker = XR.GetInstanceProcAddr<xrCreateEyeTrackerFB>();
				_destroyEyeTracker = XR.GetInstanceProcAddr<xrDestroyEyeTrackerFB>();
				_getEyeGazes = XR.GetInstanceProcAddr<xrGetEyeGazesFB>();
				_useAndroidEyeTracking = false;
			}
			else if (_createEyeTrackerANDROID == null && XR.IsExtensionSupported(Extension.XR_ANDROID_eye_tracking))
			{
				_createEyeTrackerANDROID = XR.GetInstanceProcAddr<xrCreateEyeTrackerANDROID>();
				_destroyEyeTrackerANDROID = XR.GetInstanceProcAddr<xrDestroyEyeTrackerANDROID>();
				_getFineTrackingEyesInfo = XR.GetInstanceProcAddr<xrGetFineTrackingEyesInfoANDROID>();
				_useAndroidEyeTracking = true;
			}
			
			if (!_useAndroidEyeTracking)
			{
				var createInfo = new EyeTrackerCreateInfo
				{
					Type = StructureType.EyeTrackerCreateInfoFB
				};
                _createEyeTracker(NativePointer, ref createInfo, out _eyeTracker).CheckError();
			}
			else
			{
                var createInfoANDROID = EyeTrackerCreateInfoANDROID.Default;
                _createEyeTrackerANDROID(NativePointer, ref createInfoANDROID, out _eyeTracker).CheckError();
            }
		}
		
		/// <summary>
		/// Destroys the tracker through the path recorded in _useAndroidEyeTracking, then zeroes
		/// the handle. Calling it again does nothing.
		/// </summary>
		public void ShutdownEyeTracking()
		{
			if (_eyeTracker != IntPtr.Zero)
			{
				if (!_useAndroidEyeTracking)
					_destroyEyeTracker(_eyeTracker);
				else
					_destroyEyeTrackerANDROID(_eyeTracker);
				
				_eyeTracker = IntPtr.Zero;
			}
		}
		
		/// <summary>
		/// Both paths locate gaze relative to HeadSpace. On the Android path both eyes are
		/// requested and converted to the FB EyeGaze shape: an eye is valid unless its state is
		/// Invalid, and confidence is always 1. The FB path fills the caller's struct directly.
		/// </summary>
		public bool TryGetEyeGazes(long time, ref EyeGazes eyeGazes)
		{
			if (_eyeTracker == IntPtr.Zero)
				return false;
			
			if (_useAndroidEyeTracking)
			{
				var getInfo = EyesGetInfo.Default;
				
				getInfo.Time = time;
				getInfo.BaseSpace = HeadSpace;
				
				var eyes = Eyes.Default;
				
				eyes.Mode = EyeTrackingMode.Both;
				
				var success = _getFineTrackingEyesInfo(_eyeTracker, ref getInfo, ref eyes).Succeeded();
				
				eyeGazes.LeftGaze = new EyeGaze
				{
					GazePose = eyes.LeftEye.EyePose,
					IsValid = eyes.LeftEye.EyeState != EyeState.Invalid,
					GazeConfidence = 1,
				};
				
				eyeGazes.RightGaze = new EyeGaze
				{
					GazePose = eyes.RightEye.EyePose,
					IsValid = eyes.RightEye.EyeState != EyeState.Invalid,
					GazeConfidence = 1,
				};

                return success;
            }
			
			var info = new EyeGazesInfo
			{
				Type = StructureType.EyeGazesInfoFB,
				BaseSpace = HeadSpace,
				Time = time,
			};
			
			return _getEyeGazes(_eyeTracker, ref info, ref eyeGazes).Succeeded();
		}
		
		#endregion // Eye tracking
		
		#region Face tracking
		
		private static xrCreateFaceTrackerFB _createFaceTracker;
		private static xrDestroyFaceTrackerFB _destroyFaceTracker;
		private static xrGetFaceExpressionWeightsFB _getFaceExpressionWeights;
		
		private static xrCreateFaceTracker2FB _createFaceTracker2;
		private static xrDestroyFaceTracker2FB _destroyFaceTracker2;
		private static xrGetFaceExpressionWeights2FB _getFaceExpressionWeights2;
		
		private static xrCreateFaceTrackerANDROID _createFaceTrackerANDROID;
		private static xrDestroyFaceTrackerANDROID _destroyFaceTrackerANDROID;
		private static xrGetFaceCalibrationStateANDROID _getFaceCalibrationState;
		private static xrGetFaceStateANDROID _getFaceState;
		
		/// <summary>
		/// _activeAPIVersion is 2 for the face_tracking2 tracker and 1 for the first FB tracker.
		/// Together with _useAndroidFaceTracking it tells ShutdownFaceTracking which destroy
		/// function matches the handle.
		/// </summary>
		private IntPtr _faceTracker;
		private int _activeAPIVersion;
		private bool _useAndroidFaceTracking;
		
		/// <summary>
		/// Tries face_tracking2 first, then face_tracking, then the Android extension, and uses
		/// only the first one present. Each branch creates a tracker only when none exists, so a
		/// repeated call keeps the existing handle instead of creating a second one.
		/// </summary>
		public unsafe void InitializeFaceTracking()
		{
			if (XR.IsExtensionSupported(Extension.XR_FB_face_tracking2))
			{
				if (_faceTracker == IntPtr.Zero)
				{
					_createFaceTracker2 = XR.GetInstanceProcAddr<xrCreateFaceTracker2FB>();
					_destroyFaceTracker2 = XR.GetInstanceProcAddr<xrDestroyFaceTracker2FB>();
					_getFaceExpressionWeights2 = XR.GetInstanceProcAddr<xrGetFaceExpressionWeights2FB>();

					_activeAPIVersion = 2;
					
					var createInfo = FaceTrackerCreateInfo2.Default;
					// Visual and audio data sources are both requested. The array is pinned only
					// for the create call, which receives the pointer and the count of 2.
					FaceTrackingDataSource2[] requestedDataSources = [FaceTrackingDataSource2.Visual, FaceTrackingDataSource2.Audio];

					fixed (FaceTrackingDataSource2* requestedDataSourcesPointer = requestedDataSources)
					{
						createInfo.RequestedDataSourceCount = requestedDataSources.Length;
						createInfo.RequestedDataSources = requestedDataSourcesPointer;
                        _createFaceTracker2(NativePointer, ref createInfo, out _faceTracker).CheckError();
					}
				}
			}
			else if (XR.IsExtensionSupported(Extension.XR_FB_face_tracking))
			{
				if (_faceTracker == IntPtr.Zero)
				{
					_createFaceTracker = XR.GetInstanceProcAddr<xrCreateFaceTrackerFB>();
					_destroyFaceTracker = XR.GetInstanceProcAddr<xrDestroyFaceTrackerFB>();
					_getFaceExpressionWeights = XR.GetInstanceProcAddr<xrGetFaceExpressionWeightsFB>();

					_activeAPIVersion = 1;
					
					var createInfo = FaceTrackerCreateInfo.Default;
					
					_createFaceTracker(NativePointer, ref createInfo, out _faceTracker).CheckError();
				}
			}
			else if (XR.IsExtensionSupported(Extension.XR_ANDROID_face_tracking))
			{
                if (_faceTracker == IntPtr.Zero)
                {
                    _createFaceTrackerANDROID = XR.GetInstanceProcAddr<xrCreateFaceTrackerANDROID>();
                    _destroyFaceTrackerANDROID = XR.GetInstanceProcAddr<xrDestroyFaceTrackerANDROID>();
                    _getFaceCalibrationState = XR.GetInstanceProcAddr<xrGetFaceCalibrationStateANDROID>();
                    _getFaceState = XR.GetInstanceProcAddr<xrGetFaceStateANDROID>();

                    _useAndroidFaceTracking = true;

                    var createInfo = FaceTrackerCreateInfoANDROID.Default;

                    _createFaceTrackerANDROID(NativePointer, ref createInfo, out _faceTracker).CheckError();
                }
            }
		}
		
		/// <summary>
		/// The Android flag is checked first, then the FB API version, so the destroy call matches
		/// the function family that created the handle.
		/// </summary>
		public void ShutdownFaceTracking()
		{
			if (_faceTracker != IntPtr.Zero)
			{
				if (_useAndroidFaceTracking)
				{
					_destroyFaceTrackerANDROID(_faceTracker);
				}
				else
				{
					if (_activeAPIVersion == 2)
						_destroyFaceTracker2(_faceTracker);
					else
						_destroyFaceTracker(_faceTracker);
				}
				
				_faceTracker = IntPtr.Zero;
			}
		}

		/// <summary>
		/// Fills the first-version weights struct. On the Android path nothing is read until the
		/// face is calibrated. The runtime then writes parameters straight into the caller's
		/// Weights buffer, limited to WeightCount, and the caller's Confidences must hold at least
		/// two entries. On the FB path the result code is ignored and validity comes from the
		/// returned status.
		/// </summary>
		public unsafe bool TryGetFaceExpressions(long time, ref FaceExpressionWeights expressionWeights)
		{
			if (_faceTracker == IntPtr.Zero)
				return false;
			
			if (_useAndroidFaceTracking)
			{
				_getFaceCalibrationState(_faceTracker, out var isFaceCalibrated);

				// Before calibration the method returns false and the caller's buffers are left as
				// they were.
				if (isFaceCalibrated)
				{
					var faceState = FaceState.Default;
                    faceState.Parameters = expressionWeights.Weights;
                    faceState.ParametersCapacityInput = expressionWeights.WeightCount;

					var getInfo = FaceStateGetInfo.Default;
					getInfo.Time = time;

					_getFaceState(_faceTracker, ref getInfo, ref faceState);

                    // Both confidence entries are fixed at 1. Time comes from the runtime's sample
                    // time rather than the requested time.
                    expressionWeights.Confidences[0] = 1;
					expressionWeights.Confidences[1] = 1;
					expressionWeights.Time = faceState.SampleTime;
					expressionWeights.Status = new FaceExpressionStatus
					{
						IsValid = faceState.IsValid,
						IsEyeFollowingBlendshapesValid = faceState.IsValid,
                    };
					
					return faceState.IsValid;
				}

				return false;
			}
			
			var info = new FaceExpressionInfo
		    {
		        Type = StructureType.FaceExpressionInfoFB,
                Time = time
		    };

		    _getFaceExpressionWeights(_faceTracker, ref info, ref expressionWeights);
		    return expressionWeights.Status.IsValid;
        }

        /// <summary>
        /// Overload for the second-version weights. Like the FB first-version path, it reports the
        /// runtime's status flag rather than the call's result code.
        /// </summary>
        public bool TryGetFaceExpressions(long time, ref FaceExpressionWeights2 expressionWeights)
        {
	        if (_faceTracker == IntPtr.Zero)
		        return false;
            
            var info = new FaceExpressionInfo2
            {
                Type = StructureType.FaceExpressionInfo2FB,
                Time = time
            };

            _getFaceExpressionWeights2(_faceTracker, ref info, ref expressionWeights);
            
            return expressionWeights.Status.IsValid;
        }
		
		#endregion // Face tracking
		
		#region Hand tracking
		
		/// <summary>
		/// Hand tracking function pointers are static and shared across sessions. The two tracker
		/// handles are per instance.
		/// </summary>
		private static xrCreateHandTrackerEXT _createHandTracker;
		private static xrDestroyHandTrackerEXT _destroyHandTracker;
		private static xrGetHandMeshFB _getHandMesh;
		private static xrLocateHandJointsEXT _locateHandJoints;
		
		private IntPtr _leftHandTracker;
		private IntPtr _rightHandTracker;
		
		/// <summary>
		/// Starts only when both joint tracking and the hand mesh extension are present, then
		/// creates one tracker per hand. The create info is reused for the right hand with only
		/// Hand changed. When the wide motion extension exists, a high fidelity request is chained
		/// through Next for each hand. The create results are not checked, so a handle may stay
		/// zero.
		/// </summary>
		public unsafe void InitializeHandTracking()
		{
			if (!XR.IsExtensionSupported(Extension.XR_EXT_hand_tracking) || !XR.IsExtensionSupported(Extension.XR_FB_hand_tracking_mesh))
				return;
		
			if (_createHandTracker == null)
			{
				_createHandTracker = XR.GetInstanceProcAddr<xrCreateHandTrackerEXT>();
				_destroyHandTracker = XR.GetInstanceProcAddr<xrDestroyHandTrackerEXT>();
				_getHandMesh = XR.GetInstanceProcAddr<xrGetHandMeshFB>();
				_locateHandJoints = XR.GetInstanceProcAddr<xrLocateHandJointsEXT>();
			}
			
			var createInfo = new HandTrackerCreateInfoEXT
			{
				Type = StructureType.HandTrackerCreateInfoEXT,
				Hand = Hand.Left,
			};

			if (XR.IsExtensionSupported(Extension.XR_META_hand_tracking_wide_motion_mode))
			{
				var wideMotionModeInfo = new HandTrackingWideMotionModeInfoMETA
				{
					Type = StructureType.HandTrackingWideMotionModeInfoMETA,
					RequestWideMotionMode = HandTrackingWideMotionModeMETA.HighFidelity
				};
				createInfo.Next = new IntPtr(&wideMotionModeInfo);
			}
			
			_createHandTracker(NativePointer, ref createInfo, out _leftHandTracker);
			createInfo.Hand = Hand.Right;
			
			if (XR.IsExtensionSupported(Extension.XR_META_hand_tracking_wide_motion_mode))
			{
				var wideMotionModeInfo = new HandTrackingWideMotionModeInfoMETA
				{
					Type = StructureType.HandTrackingWideMotionModeInfoMETA,
					RequestWideMotionMode = HandTrackingWideMotionModeMETA.HighFidelity
				};
				createInfo.Next = new IntPtr(&wideMotionModeInfo);
			}
			
			_createHandTracker(NativePointer, ref createInfo, out _rightHandTracker);
		}
		
		/// <summary>
		/// Each hand is destroyed independently, so one missing tracker does not stop the other
		/// from being released.
		/// </summary>
		public void ShutdownHandTracking()
		{
			if (_leftHandTracker != IntPtr.Zero)
			{
				_destroyHandTracker(_leftHandTracker);
				_leftHandTracker = IntPtr.Zero;
			}

			if (_rightHandTracker != IntPtr.Zero)
			{
				_destroyHandTracker(_rightHandTracker);
				_rightHandTracker = IntPtr.Zero;
			}
		}

		/// <summary>
		/// Index 0 selects the left tracker and any other value the right. It silently does nothing
		/// when that tracker does not exist.
		/// </summary>
		public void GetHandMesh(int index, ref HandTrackingMeshFB mesh)
		{
			var handle = index == 0 ? _leftHandTracker : _rightHandTracker;
			
			if (handle == IntPtr.Zero)
				return;

			_getHandMesh(handle, ref mesh).CheckError();
		}

		/// <summary>
		/// Locates one hand's joints in CurrentSpace at the given time. The result counts as
		/// tracked only when the runtime marks the hand active and joint 1 has an orientation or
		/// position valid flag set. The caller's JointLocations buffer must therefore hold at least
		/// two entries. A zero handle returns false without calling native code.
		/// </summary>
		public unsafe bool TryGetHandPose(int index, long time, ref HandJointLocationsEXT locations)
		{
			var handle = index == 0 ? _leftHandTracker : _rightHandTracker;
			
			if (handle == IntPtr.Zero)
				return false;
			
			var info = new HandJointsLocateInfoEXT
			{
				Type = StructureType.HandJointsLocateInfoEXT,
				Space = CurrentSpace,
				Time = time
			};
			
			_locateHandJoints(handle, ref info, ref locations);
			
			// The mask test is true if either flag is set. For example, PositionValid alone is
			// enough.
			return locations.IsActive && (locations.JointLocations[1].LocationFlags & (SpaceLocationFlags.OrientationValid | SpaceLocationFlags.PositionValid)) != 0;
		}
		
		#endregion // Hand tracking
		
		#region Passthrough
		
		/// <summary>
		/// Passthrough, layer, mesh and boundary visibility functions are all static and bound
		/// together in InitializePassthrough. The mesh functions are bound only with the triangle
		/// mesh extension.
		/// </summary>
		private static xrCreatePassthroughFB _createPassthrough;
		private static xrPassthroughStartFB _passthroughStart;
		private static xrPassthroughPauseFB _passthroughPause;
		
		private static xrCreatePassthroughLayerFB _createPassthroughLayer;
		private static xrPassthroughLayerResumeFB _passthroughLayerResume;
		private static xrPassthroughLayerPauseFB _passthroughLayerPause;
		
		private static xrCreateGeometryInstanceFB _createGeometryInstance;
		private static xrGeometryInstanceSetTransformFB _setGeometryInstanceTransform;
		private static xrCreateTriangleMeshFB _createTriangleMesh;
		private static xrDestroyTriangleMeshFB _destroyTriangleMesh;
		private static xrDestroyGeometryInstanceFB _destroyGeometryInstance;
		
		private static xrDestroyPassthroughLayerFB _destroyPassthroughLayer;
		private static xrDestroyPassthroughFB _destroyPassthrough;
		private static xrRequestBoundaryVisibilityMETA _requestBoundaryVisibility;
		private static xrPassthroughLayerSetStyleFB _setPassthroughLayerStyle;
		
		/// <summary>
		/// The passthrough feature handle. While it is zero, every enable setter returns at once
		/// and nothing is created.
		/// </summary>
		private IntPtr _passthrough;
		private IntPtr _passthroughReconstructionLayer;
		private IntPtr _passthroughKeyboardLayer;
		private IntPtr _passthroughProjectionLayer;
		/// <summary>
		/// Every mesh and geometry instance created through this class is recorded here, so
		/// ShutdownPassthrough can destroy any that callers did not.
		/// </summary>
		private ConcurrentCollection<IntPtr> _triangleMeshes;
		private ConcurrentCollection<IntPtr> _geometryInstances;
		private bool _isPassthroughReconstructionEnabled;
		private bool _isPassthroughKeyboardEnabled;
		private bool _isPassthroughProjectedEnabled;
		private bool _isPassthroughRunning;

		public IntPtr PassthroughReconstructionLayer => _passthroughReconstructionLayer;
		public IntPtr PassthroughKeyboardLayer => _passthroughKeyboardLayer;
		public IntPtr PassthroughProjectionLayer => _passthroughProjectionLayer;

		/// <summary>
		/// When passthrough exists and the value changes, enabling creates a reconstruction layer
		/// that is already running, and disabling destroys it. The overall running state is then
		/// recomputed. Disabling also puts the boundary visibility request back to NotSuppressed.
		/// </summary>
		public bool IsPassthroughReconstructionEnabled
		{
			get { return _isPassthroughReconstructionEnabled; }
			set
			{
				if (_passthrough == IntPtr.Zero)
					return;

				if (value != _isPassthroughReconstructionEnabled)
				{
					_isPassthroughReconstructionEnabled = value;
					
					if (!value && _passthroughReconstructionLayer != IntPtr.Zero)
					{
						_destroyPassthroughLayer(_passthroughReconstructionLayer).CheckError();
						_passthroughReconstructionLayer = IntPtr.Zero;
						
					}
					else if (value && _passthroughReconstructionLayer == IntPtr.Zero)
					{
						var createInfoFB = PassthroughLayerCreateInfoFB.Default;
						
						createInfoFB.Passthrough = _passthrough;
						createInfoFB.Flags = PassthroughFlagsFB.IsRunningAtCreation;
						createInfoFB.Purpose = PassthroughLayerPurposeFB.Reconstruction;

						_createPassthroughLayer(NativePointer, ref createInfoFB, out _passthroughReconstructionLayer).CheckError();
					}

					UpdatePassthroughState();
					
					if (!value)
						RequestedBoundaryVisibility = BoundaryVisibility.NotSuppressed;
				}
			}
		}

		/// <summary>
		/// Works like the reconstruction setter but manages the tracked keyboard hands layer, and
		/// it does not touch the boundary visibility request.
		/// </summary>
		public bool IsPassthroughKeyboardEnabled
		{
			get { return _isPassthroughKeyboardEnabled; }
			set
			{
				if (_passthrough == IntPtr.Zero)
					return;

				if (value != _isPassthroughKeyboardEnabled)
				{
					_isPassthroughKeyboardEnabled = value;
					
					if (!value && _passthroughKeyboardLayer != IntPtr.Zero)
					{
						_destroyPassthroughLayer(_passthroughKeyboardLayer).CheckError();
						_passthroughKeyboardLayer = IntPtr.Zero;
						
					}
					else if (value && _passthroughKeyboardLayer == IntPtr.Zero)
					{
						var createInfoFB = PassthroughLayerCreateInfoFB.Default;
						
						createInfoFB.Passthrough = _passthrough;
						createInfoFB.Flags = PassthroughFlagsFB.IsRunningAtCreation;
						createInfoFB.Purpose = PassthroughLayerPurposeFB.TrackedKeyboardHands;

						_createPassthroughLayer(NativePointer, ref createInfoFB, out _passthroughKeyboardLayer).CheckError();
					}

					UpdatePassthroughState();
				}
			}
		}

		/// <summary>
		/// Manages the projected layer. CreateGeometryInstance attaches meshes to this layer's
		/// handle, which stays zero until this property is turned on.
		/// </summary>
		public bool IsPassthroughProjectedEnabled
		{
			get { return _isPassthroughProjectedEnabled; }
			set
			{
				if (_passthrough == IntPtr.Zero)
					return;

				if (value != _isPassthroughProjectedEnabled)
				{
					_isPassthroughProjectedEnabled = value;
					
					if (!value && _passthroughProjectionLayer != IntPtr.Zero)
					{
						_destroyPassthroughLayer(_passthroughProjectionLayer).CheckError();
						_passthroughProjectionLayer = IntPtr.Zero;
						
					}
					else if (value && _passthroughProjectionLayer == IntPtr.Zero)
					{
						var createInfoFB = PassthroughLayerCreateInfoFB.Default;
						
						createInfoFB.Passthrough = _passthrough;
						createInfoFB.Flags = PassthroughFlagsFB.IsRunningAtCreation;
						createInfoFB.Purpose = PassthroughLayerPurposeFB.Projected;

						_createPassthroughLayer(NativePointer, ref createInfoFB, out _passthroughProjectionLayer).CheckError();
					}

					UpdatePassthroughState();
				}
			}
		}

		/// <summary>
		/// Private running switch, driven only by UpdatePassthroughState. Starting also resumes the
		/// reconstruction and projection layers. Stopping pauses only the passthrough object and
		/// leaves each layer's own pause state alone.
		/// </summary>
		private bool IsPassthroughRunning
		{
			get { return _isPassthroughRunning; }
			set
			{
				if (_passthrough == IntPtr.Zero)
					return;

				if (value != _isPassthroughRunning)
				{
					_isPassthroughRunning = value;
					
					if (value)
					{
						_passthroughStart(_passthrough).CheckError();

						if (_passthroughReconstructionLayer != IntPtr.Zero)
							_passthroughLayerResume(_passthroughReconstructionLayer).CheckError();

						if (_passthroughProjectionLayer != IntPtr.Zero)
							_passthroughLayerResume(_passthroughProjectionLayer).CheckError();
					}
					else
					{
						_passthroughPause(_passthrough).CheckError();
					}
				}
			}
		}
		
		/// <summary>
		/// Does nothing without the passthrough extension or when passthrough already exists.
		/// Binding happens once. The boundary visibility function is bound only here, so
		/// UpdateBoundaryVisibility stays inactive unless this has run with that extension present.
		/// New tracking collections are made for each created passthrough.
		/// </summary>
		public void InitializePassthrough()
		{
			if (!XR.IsExtensionSupported(Extension.XR_FB_passthrough) || _passthrough != IntPtr.Zero)
				return;
			
			if (_createPassthrough == null)
			{
				_createPassthrough = XR.GetInstanceProcAddr<xrCreatePassthroughFB>();
				_passthroughStart = XR.GetInstanceProcAddr<xrPassthroughStartFB>();
				_passthroughPause = XR.GetInstanceProcAddr<xrPassthroughPauseFB>();
				_createPassthroughLayer = XR.GetInstanceProcAddr<xrCreatePassthroughLayerFB>();
				_passthroughLayerResume = XR.GetInstanceProcAddr<xrPassthroughLayerResumeFB>();
				_passthroughLayerPause = XR.GetInstanceProcAddr<xrPassthroughLayerPauseFB>();
				
				if (XR.IsExtensionSupported(Extension.XR_FB_triangle_mesh))
				{
					_createGeometryInstance = XR.GetInstanceProcAddr<xrCreateGeometryInstanceFB>();
					_setGeometryInstanceTransform = XR.GetInstanceProcAddr<xrGeometryInstanceSetTransformFB>();
					_createTriangleMesh = XR.GetInstanceProcAddr<xrCreateTriangleMeshFB>();
					_destroyTriangleMesh = XR.GetInstanceProcAddr<xrDestroyTriangleMeshFB>();
					_destroyGeometryInstance = XR.GetInstanceProcAddr<xrDestroyGeometryInstanceFB>();
				}
				
				_destroyPassthroughLayer = XR.GetInstanceProcAddr<xrDestroyPassthroughLayerFB>();
				_destroyPassthrough = XR.GetInstanceProcAddr<xrDestroyPassthroughFB>();
				_setPassthroughLayerStyle = XR.GetInstanceProcAddr<xrPassthroughLayerSetStyleFB>();
				
				if (XR.IsExtensionSupported(Extension.XR_META_boundary_visibility))
					_requestBoundaryVisibility = XR.GetInstanceProcAddr<xrRequestBoundaryVisibilityMETA>();
			}

			var info = PassthroughCreateInfoFB.Default;
			
			_createPassthrough(NativePointer, ref info, out _passthrough).CheckError();
			
			_geometryInstances = new ConcurrentCollection<IntPtr>();
			_triangleMeshes = new ConcurrentCollection<IntPtr>();
		}
		
		/// <summary>
		/// The three enable properties are cleared before _passthrough is zeroed, because their
		/// setters return early on a zero handle. Clearing them destroys each layer and stops
		/// passthrough through UpdatePassthroughState. Meshes and geometry instances still tracked
		/// are then destroyed, and their collections emptied.
		/// </summary>
		public void ShutdownPassthrough()
		{
			if (_passthrough == IntPtr.Zero)
				return;
			
			IsPassthroughReconstructionEnabled = false;
			IsPassthroughKeyboardEnabled = false;
			IsPassthroughProjectedEnabled = false;
			
			if (_passthrough != IntPtr.Zero)
			{
				_destroyPassthrough(_passthrough);
				_passthrough = IntPtr.Zero;
			}
			
			_geometryInstances.ForEach(instance => _destroyGeometryInstance(instance));
			_geometryInstances.Clear();
			_triangleMeshes.ForEach(instance => _destroyTriangleMesh(instance));
			_triangleMeshes.Clear();
		}
		
		/// <summary>
		/// Sends the requested visibility only when it differs from the current one.
		/// BoundaryVisibility is updated only on Success, so a refused request is sent again at the
		/// next BeginFrame.
		/// </summary>
		internal void UpdateBoundaryVisibility()
		{
			if (_requestBoundaryVisibility == null)
				return;
			
			if (RequestedBoundaryVisibility != BoundaryVisibility)
			{
				if (_requestBoundaryVisibility(NativePointer, RequestedBoundaryVisibility) == Result.Success)
					BoundaryVisibility = RequestedBoundaryVisibility;
			}
		}
		
		/// <summary>
		/// Passthrough runs while at least one of the three layers is enabled.
		/// </summary>
		private void UpdatePassthroughState()
		{
			IsPassthroughRunning = _isPassthroughReconstructionEnabled || _isPassthroughKeyboardEnabled || _isPassthroughProjectedEnabled;
		}
		
		/// <summary>
		/// Creates a triangle mesh from the buffers, then an instance of it. If the mesh handle
		/// comes back zero, the instance overload returns zero.
		/// </summary>
		public IntPtr CreateGeometryInstance(Vector3[] vertexBuffer, uint[] indexBuffer, in Vector3 scale, in Pose pose)
		{
			var handle = CreateTriangleMesh(vertexBuffer, indexBuffer);
			return CreateGeometryInstance(handle, scale, pose);
		}
		
		public IntPtr CreateGeometryInstance(Vector3[] vertexBuffer, int[] indexBuffer, in Vector3 scale, in Pose pose)
		{
			var handle = CreateTriangleMesh(vertexBuffer, indexBuffer);
			return CreateGeometryInstance(handle, scale, pose);
		}
		
		/// <summary>
		/// The instance is placed on the projection layer, with CurrentSpace at the time of the
		/// call as its base space. A zero mesh handle gives zero without calling native code.
		/// </summary>
		public IntPtr CreateGeometryInstance(IntPtr meshReference, in Vector3 scale, in Pose pose)
		{
			if (meshReference != IntPtr.Zero)
			{
				var info = new GeometryInstanceCreateInfoFB
				{
					Type = StructureType.GeometryInstanceCreateInfoFB,
					Mesh = meshReference,
					Layer = _passthroughProjectionLayer,
					BaseSpace = CurrentSpace,
					Scale = scale,
					Pose = pose,
				};
				
				return CreateGeometryInstance(ref info);
			}
			
			return IntPtr.Zero;
		}
		
		/// <summary>
		/// The int indices are pinned and passed as uint pointers, so their bit patterns reach the
		/// runtime unchanged.
		/// </summary>
		public unsafe IntPtr CreateTriangleMesh(Vector3[] vertexBuffer, int[] indexBuffer)
		{
			fixed (Vector3* vertexPointer = vertexBuffer)
			fixed (int* indexPointer = indexBuffer)
			{
				return CreateTriangleMesh(vertexPointer, vertexBuffer.Length, (uint*)indexPointer, indexBuffer.Length);
			}
		}
		
		public unsafe IntPtr CreateTriangleMesh(Vector3[] vertexBuffer, uint[] indexBuffer)
		{
			fixed (Vector3* vertexPointer = vertexBuffer)
			fixed (uint* indexPointer = indexBuffer)
			{
				return CreateTriangleMesh(vertexPointer, vertexBuffer.Length, indexPointer, indexBuffer.Length);
			}
		}

		/// <summary>
		/// TriangleCount is the index count divided by 3 with integer division. For example, 10
		/// indices make 3 triangles and the last index is ignored. Triangles are declared with
		/// clockwise winding.
		/// </summary>
		public unsafe IntPtr CreateTriangleMesh(Vector3* vertexBuffer, int vertexLength, uint* indexBuffer, int indexLength)
		{
			var info = new TriangleMeshCreateInfoFB
			{
				Type = StructureType.TriangleMeshCreateInfoFB,
				Flags = TriangleMeshFlagsFB.None,
				WindingOrder = WindingOrderFB.Clockwise,
				VertexCount = vertexLength,
				VertexBuffer = vertexBuffer,
				TriangleCount = indexLength / 3,
				IndexBuffer = indexBuffer
			};
			
			return CreateTriangleMesh(ref info);
		}
		
		/// <summary>
		/// Only a nonzero handle is recorded, so the shutdown sweep never passes zero to the
		/// destroy function.
		/// </summary>
		public IntPtr CreateTriangleMesh(ref TriangleMeshCreateInfoFB createInfo)
		{
			_createTriangleMesh(NativePointer, ref createInfo, out var instance).CheckError();
			
			if (instance != IntPtr.Zero)
				_triangleMeshes.Add(instance);
			
			return instance;
		}
		
		public IntPtr CreateGeometryInstance(ref GeometryInstanceCreateInfoFB createInfo)
		{
			_createGeometryInstance(NativePointer, ref createInfo, out var instance).CheckError();
			
			if (instance != IntPtr.Zero)
				_geometryInstances.Add(instance);
			
			return instance;
		}
		
		/// <summary>
		/// The new transform is relative to CurrentSpace at call time, which may differ from the
		/// base space used at creation.
		/// </summary>
		public void UpdateGeometryInstanceTransform(IntPtr instance, in Pose pose, in Vector3 scale, long time)
		{
			var transform = new GeometryInstanceTransformFB
			{
				Type = StructureType.GeometryInstanceTransformFB,
				BaseSpace = CurrentSpace,
				Pose = pose,
				Scale = scale,
				Time = time
			};
			
			_setGeometryInstanceTransform(instance, ref transform);
		}
		
		/// <summary>
		/// Only handles recorded by this class are destroyed. Any other handle returns false
		/// without a native call. The handle is removed from tracking before the native destroy, so
		/// a failed destroy is not retried at shutdown.
		/// </summary>
		public bool TryDestroyGeometryInstance(IntPtr instance)
		{
			if (!_geometryInstances.Remove(instance))
				return false;
			
			return _destroyGeometryInstance(instance) == Result.Success;
		}
		
		/// <summary>
		/// Follows the same rule as TryDestroyGeometryInstance: unrecorded handles return false,
		/// and the record is dropped before the native destroy.
		/// </summary>
		public bool TryDestroyTriangleMesh(IntPtr instance)
		{
			if (!_triangleMeshes.Remove(instance))
				return false;
			
			return _destroyTriangleMesh(instance) == Result.Success;
		}
		
		/// <summary>
		/// These pass any layer handle straight to the runtime without checking it against the
		/// three layers this class owns.
		/// </summary>
		public void PausePassthroughLayer(IntPtr layer)
		{
			_passthroughLayerPause(layer);
		}
		
		public void ResumePassthroughLayer(IntPtr layer)
		{
			_passthroughLayerResume(layer);
		}
		
		public void SetPassthroughStyle(IntPtr layer, ref PassthroughStyleFB style)
		{
			_setPassthroughLayerStyle(layer, ref style);
		}
		
		#endregion // Passthrough
		
		#region Performance Metrics

		/// <summary>
		/// The metric functions are static. The counter paths are per instance and stay zero until
		/// InitializePerformanceMetrics runs.
		/// </summary>
		private static xrSetPerformanceMetricsStateMETA _setPerformanceMetricsState;
		private static xrQueryPerformanceMetricsCounterMETA _queryPerformanceMetricsCounter;

		private IntPtr _cpuUtilizationPath;
		private IntPtr _gpuUtilizationPath;
		private IntPtr _motionToPhotonLatencyPath;

		public float CPUUtilization { get; private set; }
		
		public float GPUUtilization { get; private set; }
		
		public float MotionToPhotonLatency { get; private set; }
		
		/// <summary>
		/// Without the metrics extension it returns before setting any path, which leaves
		/// UpdateMetrics inactive. Otherwise it enables metric collection and converts the three
		/// counter path strings once, for reuse each frame.
		/// </summary>
		public void InitializePerformanceMetrics()
		{
			if (!XR.IsExtensionSupported(Extension.XR_META_performance_metrics))
				return;
			
			_setPerformanceMetricsState = XR.GetInstanceProcAddr<xrSetPerformanceMetricsStateMETA>();
			_queryPerformanceMetricsCounter = XR.GetInstanceProcAddr<xrQueryPerformanceMetricsCounterMETA>();
			
			var state = new PerformanceMetricsStateMETA
			{
				Type = StructureType.PerformanceMetricsStateMETA,
				Enabled = true
			};
			
			_setPerformanceMetricsState(NativePointer, ref state).CheckError();
			
			_cpuUtilizationPath = XR.StringToPath("/perfmetrics_meta/device/cpu_utilization_average");
			_gpuUtilizationPath = XR.StringToPath("/perfmetrics_meta/device/gpu_utilization");
			_motionToPhotonLatencyPath = XR.StringToPath("/perfmetrics_meta/app/motion_to_photon_latency");
		}
		
		/// <summary>
		/// Called from BeginFrame and gated on the CPU path being set. Each counter struct is reset
		/// before its query. The utilization values are divided by 100, so 45 becomes 0.45, and
		/// latency is divided by 1000, so 12 becomes 0.012.
		/// </summary>
		private void UpdateMetrics()
		{
			if (_cpuUtilizationPath == IntPtr.Zero)
				return;

			var counter = PerformanceMetricsCounterMETA.Default;

			_queryPerformanceMetricsCounter(NativePointer, _cpuUtilizationPath, ref counter).CheckError();

			CPUUtilization = counter.FloatValue / 100.0f;
			
			counter = PerformanceMetricsCounterMETA.Default;
			
			_queryPerformanceMetricsCounter(NativePointer, _gpuUtilizationPath, ref counter).CheckError();
			
			GPUUtilization = counter.FloatValue / 100.0f;
			
			counter = PerformanceMetricsCounterMETA.Default;
			
			_queryPerformanceMetricsCounter(NativePointer, _motionToPhotonLatencyPath, ref counter).CheckError();
			
			MotionToPhotonLatency = counter.FloatValue / 1000.0f;
		}
		
		#endregion // Performance Metrics
		
		#region Spatial Anchors

		/// <summary>
		/// Spatial entity functions are static. Persistence and discovery functions are bound only
		/// when their own extensions exist, and stay null otherwise.
		/// </summary>
		private static xrCreateSpatialAnchorFB _createSpatialAnchor;
		private static xrGetSpaceUuidFB _getSpaceUuid;
		private static xrEnumerateSpaceSupportedComponentsFB _enumerateSpaceSupportedComponents;
		private static xrSetSpaceComponentStatusFB _setSpaceComponentStatus;
		private static xrGetSpaceComponentStatusFB _getSpaceComponentStatus;
		private static xrGetSpaceBoundingBox2DFB _getSpaceBoundingBox2D;
		private static xrGetSpaceBoundingBox3DFB _getSpaceBoundingBox3D;
		private static xrGetSpaceSemanticLabelsFB _getSpaceSemanticLabels;
		private static xrGetSpaceBoundary2DFB _getSpaceBoundary2D;
		private static xrGetSpaceRoomLayoutFB _getSpaceRoomLayout;

		private static xrSaveSpacesMETA _saveSpace;
		private static xrEraseSpacesMETA _eraseSpace;

		private static xrDiscoverSpacesMETA _discoverSpaces;
		private static xrQuerySpacesFB _querySpaces;
		private static xrRetrieveSpaceDiscoveryResultsMETA _retrieveSpaceDiscoveryResults;
		private static xrRetrieveSpaceQueryResultsFB _retrieveSpaceQueryResults;

		private static xrCreateDynamicObjectTrackerMETA _createDynamicObjectTracker;
		private static xrDestroyDynamicObjectTrackerMETA _destroyDynamicObjectTracker;
		private static xrSetDynamicObjectTrackedClassesMETA _setDynamicObjectTrackedClasses;
		private static xrGetSpaceDynamicObjectDataMETA _getSpaceDynamicObjectData;
		
		/// <summary>
		/// Every anchor event passes the same static args object, which is overwritten just before
		/// each raise and shared by all sessions. Handlers should read its fields during the call
		/// and not keep the object.
		/// </summary>
		public event EventHandler SpatialAnchorCreated;
		public event EventHandler SpatialAnchorRetrieved;
		public event EventHandler SpatialAnchorRemoved;
		public event EventHandler SpatialAnchorRequestCompleted;
		public event EventHandler SpatialAnchorSetStatusCompleted;
		public event EventHandler DynamicObjectClassSet;
		
		/// <summary>
		/// Known anchors, searched by Uuid. Entries are copied out, changed and written back by
		/// index, and a failed FirstOrDefault gives a default entry whose Space is zero. That zero
		/// Space is how lookups detect an unknown uuid.
		/// </summary>
		private List<SpatialAnchor> _spaces;
		/// <summary>
		/// Dynamic object tracker handle, where zero means none. TryGetDynamicKeyboard also hands
		/// it out as a request id.
		/// </summary>
		private IntPtr _dynamicObjectTracker;
		private static readonly SpatialEntityEventArgs DefaultSpatialEntityEventArgs = new SpatialEntityEventArgs();

		/// <summary>
		/// Does nothing without the spatial entity extension, and in that case _spaces stays null.
		/// Otherwise it binds the functions once and creates a dynamic object tracker when that
		/// extension exists. It then resets the anchor list and, if discovery is available, starts
		/// one discovery request whose id is not kept.
		/// </summary>
		public void InitializeScene()
		{
			if (!XR.IsExtensionSupported(Extension.XR_FB_spatial_entity))
				return;
			
			if (_createSpatialAnchor == null)
			{
				_createSpatialAnchor = XR.GetInstanceProcAddr<xrCreateSpatialAnchorFB>();
				_getSpaceUuid = XR.GetInstanceProcAddr<xrGetSpaceUuidFB>();
				_enumerateSpaceSupportedComponents = XR.GetInstanceProcAddr<xrEnumerateSpaceSupportedComponentsFB>();
				_setSpaceComponentStatus = XR.GetInstanceProcAddr<xrSetSpaceComponentStatusFB>();
				_getSpaceComponentStatus = XR.GetInstanceProcAddr<xrGetSpaceComponentStatusFB>();
				_getSpaceBoundingBox2D = XR.GetInstanceProcAddr<xrGetSpaceBoundingBox2DFB>();
				_getSpaceBoundingBox3D = XR.GetInstanceProcAddr<xrGetSpaceBoundingBox3DFB>();
				_getSpaceSemanticLabels = XR.GetInstanceProcAddr<xrGetSpaceSemanticLabelsFB>();
				_getSpaceBoundary2D = XR.GetInstanceProcAddr<xrGetSpaceBoundary2DFB>();
				_getSpaceRoomLayout = XR.GetInstanceProcAddr<xrGetSpaceRoomLayoutFB>();

				if (XR.IsExtensionSupported(Extension.XR_META_spatial_entity_persistence))
				{
					_saveSpace = XR.GetInstanceProcAddr<xrSaveSpacesMETA>();
					_eraseSpace = XR.GetInstanceProcAddr<xrEraseSpacesMETA>();
				}

				if (XR.IsExtensionSupported(Extension.XR_META_spatial_entity_discovery))
				{
					_discoverSpaces = XR.GetInstanceProcAddr<xrDiscoverSpacesMETA>();
					_querySpaces = XR.GetInstanceProcAddr<xrQuerySpacesFB>();
					
					_retrieveSpaceDiscoveryResults = XR.GetInstanceProcAddr<xrRetrieveSpaceDiscoveryResultsMETA>();
					_retrieveSpaceQueryResults = XR.GetInstanceProcAddr<xrRetrieveSpaceQueryResultsFB>();
				}
			}
			
			if (XR.IsExtensionSupported(Extension.XR_META_dynamic_object_tracker))
			{
				if (_createDynamicObjectTracker == null)
				{
					_createDynamicObjectTracker = XR.GetInstanceProcAddr<xrCreateDynamicObjectTrackerMETA>();
					_destroyDynamicObjectTracker = XR.GetInstanceProcAddr<xrDestroyDynamicObjectTrackerMETA>();
					_setDynamicObjectTrackedClasses = XR.GetInstanceProcAddr<xrSetDynamicObjectTrackedClassesMETA>();
					_getSpaceDynamicObjectData = XR.GetInstanceProcAddr<xrGetSpaceDynamicObjectDataMETA>();
				}
				
				var createInfo = DynamicObjectTrackerCreateInfo.Default;
				_createDynamicObjectTracker(NativePointer, ref createInfo, out _dynamicObjectTracker).CheckError();
			}
			
			_spaces = new List<SpatialAnchor>();
			
			if (_discoverSpaces != null)
			{
				var discoveryInfo = SpaceDiscoveryInfo.Default;
				_discoverSpaces(NativePointer, ref discoveryInfo, out _);
			}
		}
		
		/// <summary>
		/// Handles a finished discovery request. It raises SpatialAnchorRequestCompleted with the
		/// request id, but adds nothing to the anchor list.
		/// </summary>
		public unsafe void OnSpaceQueryComplete(EventDataSpaceDiscoveryComplete* eventData)
		{
			eventData->Result.CheckError();

			DefaultSpatialEntityEventArgs.RequestId = eventData->RequestId;
            SpatialAnchorRequestCompleted?.Invoke(this, DefaultSpatialEntityEventArgs);
        }
		
		/// <summary>
		/// On success the new anchor is added as localised and SpatialAnchorCreated is raised with
		/// its uuid and the request id from CreateAnchor. A failed creation raises nothing.
		/// </summary>
		public unsafe void OnSpatialAnchorCreateComplete(EventDataSpatialAnchorCreateComplete* eventData)
		{
			var requestId = eventData->RequestId;
			
			if (eventData->Result == Result.Success)
			{
				var anchor = new SpatialAnchor
				{
					Uuid = eventData->Uuid,
					Space = eventData->Space,
					Localised = true
				};
				
				_spaces.Add(anchor);
				
				DefaultSpatialEntityEventArgs.Uuid = anchor.Uuid;
				DefaultSpatialEntityEventArgs.RequestId = requestId;
                SpatialAnchorCreated?.Invoke(this, DefaultSpatialEntityEventArgs);
			}
		}
		
		/// <summary>
		/// On success, a Locatable change updates the stored Localised flag. A Storable change
		/// updates Persistent and then saves or erases that space. For example,
		/// SetAnchorPersistence(uuid, true) leads here and then to a save request. Other component
		/// types only raise the event. A failed status change raises nothing.
		/// </summary>
		public unsafe void OnSpaceSetStatusComplete(EventDataSpaceSetStatusComplete* eventData)
		{
			if (eventData->Result == Result.Success)
			{
				if (eventData->ComponentType == SpaceComponentType.Locatable)
				{
					var index = _spaces.FindIndex(s => s.Uuid.Equals(eventData->Uuid));
					if (index >= 0)
					{
						var anchor = _spaces[index];
						anchor.Localised = eventData->Enabled;
						_spaces[index] = anchor;
					}
				}
				else if (eventData->ComponentType == SpaceComponentType.Storable)
				{
					var index = _spaces.FindIndex(s => s.Uuid.Equals(eventData->Uuid));
					var anchor = index >= 0 ? _spaces[index] : default;
					
					anchor.Persistent = eventData->Enabled;
					if (index >= 0)
						_spaces[index] = anchor;
					
					if (anchor.Persistent)
					{
						var info = SpacesSaveInfo.Default;
						
						info.SpaceCount = 1;
						// The save and erase infos point at the Space field of the local copy,
						// which stays valid for the duration of the native call.
						info.Spaces = &anchor.Space;
						
						_saveSpace(NativePointer, ref info, out var requestId);
					}
					else
					{
						var info = SpacesEraseInfo.Default;
						
						info.SpaceCount = 1;
						info.Spaces = &anchor.Space;
						
						_eraseSpace(NativePointer, ref info, out var requestId);
					}
				}
				
				DefaultSpatialEntityEventArgs.RequestId = eventData->RequestId;
				DefaultSpatialEntityEventArgs.Uuid = eventData->Uuid;
                SpatialAnchorSetStatusCompleted?.Invoke(this, DefaultSpatialEntityEventArgs);
            }
		}
		
		public unsafe void OnSpacesSaveResult(EventDataSpacesSaveResult* eventData)
		{
		}
		
		/// <summary>
		/// Only a successful erase raises SpatialAnchorRemoved, carrying the request id.
		/// </summary>
		public unsafe void OnSpacesEraseResult(EventDataSpacesEraseResult* eventData)
		{
			if (eventData->Result == Result.Success)
			{
				DefaultSpatialEntityEventArgs.RequestId = eventData->RequestId;
                SpatialAnchorRemoved?.Invoke(this, DefaultSpatialEntityEventArgs);
			}
		}
		
		/// <summary>
		/// Reacts only to results for this session's own tracker. RequestId is set to the tracker
		/// handle, which is the same value TryGetDynamicKeyboard returned as its request id, so
		/// callers can match the two.
		/// </summary>
		public unsafe void OnDynamicObjectSetTrackedClassesResult(EventDataDynamicObjectSetTrackedClassesResult* eventData)
		{
			var handle = eventData->Handle;
			
			if (handle == _dynamicObjectTracker && eventData->Result == Result.Success)
			{
				DefaultSpatialEntityEventArgs.RequestId = eventData->Handle;
                
                DynamicObjectClassSet?.Invoke(this, DefaultSpatialEntityEventArgs);
			}
		}
		
		/// <summary>
		/// An unknown uuid returns false with a zero request id. If the anchor is already
		/// locatable, its pose is located in CurrentSpace and returned only when both orientation
		/// and position are valid. Otherwise localisation is requested and its id returned with
		/// false. The caller can try again after SpatialAnchorSetStatusCompleted reports success.
		/// </summary>
		public bool TryLocateAnchor(Guid uuid, long time, out Pose anchorPose, out nint requestId)
		{
			anchorPose = Pose.Identity;
			requestId = IntPtr.Zero;
			
			var spatialPersistentAnchor= _spaces.FirstOrDefault(a => a.Uuid == uuid);

			if (spatialPersistentAnchor.Space == IntPtr.Zero)
				return false;
			
			_getSpaceComponentStatus(spatialPersistentAnchor.Space, SpaceComponentType.Locatable, out var status);
			
			if (status.Enabled)
			{
				var location = SpaceLocation.Default;
				
				xrLocateSpace(spatialPersistentAnchor.Space, CurrentSpace, time, ref location).CheckError();

				if ((location.LocationFlags & SpaceLocationFlags.OrientationValid) != 0 && (location.LocationFlags & SpaceLocationFlags.PositionValid) != 0)
				{
					anchorPose = location.Pose;
					
					return true;
				}
			}
			else
			{
				requestId = LocaliseSpace(spatialPersistentAnchor.Space);
			}
			
			return false;
		}
		
		/// <summary>
		/// Uses the two-call pattern: the first call learns the buffer size, and the second fills a
		/// pinned buffer of that size. A failure at either step returns false with labels null.
		/// </summary>
		public unsafe bool TryGetSpaceLabels(nint space, out string[] labels)
		{
			labels = null;
			var spaceLabels = SemanticLabels.Default;
			if (_getSpaceSemanticLabels(NativePointer, space, ref spaceLabels).Failed())
				return false;
			var buffer = new sbyte[spaceLabels.BufferCountOutput];
			fixed (sbyte* pointer = buffer)
			{
				spaceLabels.BufferCapacityInput = buffer.Length;
				spaceLabels.Buffer = pointer;
				if (_getSpaceSemanticLabels(NativePointer, space, ref spaceLabels).Failed())
					return false;
				labels = spaceLabels.GetLabels();
			}
			return true;
		}

		/// <summary>
		/// Asks the runtime to make the space locatable. The outcome arrives later through
		/// OnSpaceSetStatusComplete, matched by the returned request id.
		/// </summary>
		public nint LocaliseSpace(IntPtr space)
		{
			var info = SpaceComponentStatusSetInfo.Default;
			
			info.ComponentType = SpaceComponentType.Locatable;
			info.Enabled = true;
			
			_setSpaceComponentStatus(space, ref info, out var requestId);
			return requestId;
		}
		
		/// <summary>
		/// Starts a discovery request with default info and returns its id. Results come back
		/// asynchronously.
		/// </summary>
		public nint RetrieveAnchor(Guid uuid)
		{
			var info = SpaceDiscoveryInfo.Default;
			_discoverSpaces(NativePointer, ref info, out nint requestId);
			return requestId;
		}

		/// <summary>
		/// Builds a filter chain on the stack: a component filter whose Next points to a filter for
		/// local storage. It then asks the runtime to load up to 100 matching spaces and returns
		/// the request id for the asynchronous results.
		/// </summary>
		public unsafe nint RetrieveAnchor(SpaceComponentType componentType)
		{
			var info = SpaceQueryInfo.Default;
			var storageLocationInfo = SpaceStorageLocationFilterInfo.Default;
			storageLocationInfo.Location = SpaceStorageLocation.Local;
			var componentFilterInfo = SpaceComponentFilterInfo.Default;
			componentFilterInfo.ComponentType = componentType;
			componentFilterInfo.Header.Next = new IntPtr(&storageLocationInfo.Header);
			info.Filter = &(componentFilterInfo.Header);
			info.Action = SpaceQueryAction.Load;
			info.MaxResultCount = 100;
            _querySpaces(NativePointer, ref info.Header, out nint requestId).CheckError();
			return requestId;
		}
		
		public nint RemoveSpatialAnchor(Guid uuid)
		{
			var spatialPersistentAnchor = _spaces.FirstOrDefault(s => s.Uuid == uuid);

			// Persistent anchors are removed by turning storage off, which erases them when the
			// status change completes; its request id is returned. Other anchors have their space
			// destroyed and leave the list at once, and zero is returned.
			if (spatialPersistentAnchor.Persistent)
			{
				return SetAnchorPersistence(uuid, false);
			}
			else
			{
				xrDestroySpace(spatialPersistentAnchor.Space).CheckError();
				_spaces.RemoveAll(s => s.Uuid == uuid);
				return IntPtr.Zero;
			}
		}

		/// <summary>
		/// The anchor pose is taken relative to CurrentSpace. Creation is asynchronous: the anchor
		/// joins the list only when OnSpatialAnchorCreateComplete receives a successful result for
		/// the returned request id.
		/// </summary>
		public nint CreateAnchor(ref Pose anchorPose)
		{
			var info = SpatialAnchorCreateInfo.Default;
			
			info.Space = CurrentSpace;
			info.PoseInSpace = anchorPose;
			
			_createSpatialAnchor(NativePointer, ref info, out var requestId).CheckError();
			
			return requestId;
		}
		
		/// <summary>
		/// Returns zero for an unknown uuid. Otherwise it requests a change to the storable
		/// component and returns the request id. OnSpaceSetStatusComplete then performs the actual
		/// save or erase.
		/// </summary>
		public nint SetAnchorPersistence(Guid uuid, bool persistent)
		{
			var anchor = _spaces.FirstOrDefault(s => s.Uuid == uuid);

			if (anchor.Space == IntPtr.Zero)
				return IntPtr.Zero;
			
			var info = SpaceComponentStatusSetInfo.Default;
			
			info.ComponentType = SpaceComponentType.Storable;
			info.Enabled = persistent;

			_setSpaceComponentStatus(anchor.Space, ref info, out var requestId).CheckError();
			
			return requestId;
		}
		
		/// <summary>
		/// Sets a single tracked class by pointing at the parameter's own stack copy, which lives
		/// through the call. The confirmation arrives later through
		/// OnDynamicObjectSetTrackedClassesResult.
		/// </summary>
		public unsafe bool SetDynamicObjectClass(DynamicObjectClass dynamicObjectClass)
		{
			var setInfo = DynamicObjectTrackedClassesSetInfo.Default;
			
			setInfo.ClassCount = 1;
			setInfo.Classes = &dynamicObjectClass;
			
			return _setDynamicObjectTrackedClasses(_dynamicObjectTracker, ref setInfo).Succeeded();
		}
		
		/// <summary>
		/// Returns false with a zero id when there is no dynamic object tracker. Otherwise the
		/// tracker handle becomes the request id, matching the RequestId set when
		/// DynamicObjectClassSet is raised.
		/// </summary>
		public bool TryGetDynamicKeyboard(out nint requestId)
		{
			if (_dynamicObjectTracker == IntPtr.Zero)
			{
				requestId = IntPtr.Zero;
				return false;
			}

			requestId = _dynamicObjectTracker;
			return SetDynamicObjectClass(DynamicObjectClass.Keyboard);
		}

		/// <summary>
		/// Queries locally stored spaces that carry dynamic object data, using the component filter
		/// chain of RetrieveAnchor.
		/// </summary>
		public nint RetrieveDynamicAnchor()
		{
			return RetrieveAnchor(SpaceComponentType.DynamicObjectData);
		}
		
		/// <summary>
		/// Looks the anchor up by uuid and returns false for an unknown one. Otherwise it reads the
		/// box through the handle overload.
		/// </summary>
		public bool TryGetAnchorBoundingBox(Guid anchorUuid, out Vector3 boxDimensions)
		{
			boxDimensions = Vector3.Zero;

			var anchor = _spaces.FirstOrDefault(a => a.Uuid == anchorUuid);

			if (anchor.Space == IntPtr.Zero)
				return false;

			return TryGetAnchorBoundingBox(anchor.Space, out boxDimensions);
		}

		/// <summary>
		/// Reads the 3D bounding box only when the space reports its Bounded3D component as
		/// enabled, and returns the box extent. Otherwise it returns false with a zero vector.
		/// </summary>
		public bool TryGetAnchorBoundingBox(IntPtr anchorHandle, out Vector3 boxDimensions)
		{
			boxDimensions = Vector3.Zero;

			_getSpaceComponentStatus(anchorHandle, SpaceComponentType.Bounded3D, out var status);

			if (status.Enabled)
			{
				_getSpaceBoundingBox3D(NativePointer, anchorHandle, out var boundingBox3D);
				
				boxDimensions = boundingBox3D.Extent;
				
				return true;
			}
			
			return false;
		}

		/// <summary>
		/// Destroys the dynamic object tracker and empties the anchor list. The anchor spaces in
		/// the list are forgotten rather than destroyed, and the null check covers sessions where
		/// InitializeScene never created the list.
		/// </summary>
		public void ShutdownScene()
		{
			if (_dynamicObjectTracker != IntPtr.Zero)
			{
				_destroyDynamicObjectTracker(_dynamicObjectTracker);
				_dynamicObjectTracker = IntPtr.Zero;
			}

			if (_spaces == null)
				return;
			 
			_spaces.Clear();
		}
		#endregion // Spatial Anchors
	}
}
