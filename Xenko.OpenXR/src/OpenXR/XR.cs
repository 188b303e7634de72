/*
 * Wraps the OpenXR loader for an Android OpenGL ES headset: it declares the native entry points
 * and adds helpers that set up the instance, system, session and controller input. Initialize must
 * run first, because it fills the shared static state that every other member reads: _instance,
 * _systemId, _supportedExtensions, _session and all controller action handles. After that, the
 * caller runs PollEvents to feed session state and asynchronous spatial results into the Session
 * object. Controllers are read through IsControllerActive and GetInputStateTouch, which query the
 * actions that CreateControllerActions made. GetSystemProperties reports feature support by
 * chaining extension structs, and CreateProjection turns per-eye field-of-view tangents into
 * projection matrices.
 */
using Xenko.Core.Mathematics;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using CyveRel.Interfaces;

namespace Xenko.OpenXR {
    /// <summary>
    /// Contains all OpenXR core functions and constants.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    public static class XR {
        /// <summary>
        /// Set by Initialize to the first Platform member whose name appears, ignoring case, inside
        /// the runtime's system name. When no member matches, it is the enum's default value.
        /// GetSystemProperties reads it to decide how many property structs to chain.
        /// </summary>
        public static Platform Platform {
            get; private set;
        }

        /// <summary>
        /// The runtime's reported system name, set once by Initialize; Platform is matched against
        /// this string.
        /// </summary>
        public static string Model {
            get; private set;
        }

        public static IntPtr FrameEndInfoLocalDimming {
            get; private set;
        }

        /// <summary>
        /// True only for extensions that the runtime listed and that also parse as an Extension
        /// member; Initialize enabled every one of these. Calling this before Initialize reads a
        /// set that is still null.
        /// </summary>
        public static bool IsExtensionSupported(Extension extension) {
            return _supportedExtensions.Contains(extension);
        }

        /// <summary>
        /// Sets OpenXR up for the headset: enables every extension the runtime offers that
        /// <see cref="Extension"/> names, creates the instance, reads the system (Platform, Model),
        /// creates the session on the application's EGL context and the controller actions with
        /// their suggested bindings. The session begins once PollEvents delivers Ready.
        /// </summary>
        public static unsafe Session Initialize(string applicationName, long eglDisplay, long eglConfig, long eglContext) {
            // OpenXR two-call enumeration: a zero capacity returns only the count, and the second
            // call fills an array of that size. The null layer name asks for the extensions of the
            // runtime and its implicit layers.
            xrEnumerateInstanceExtensionProperties(null, 0, out var count, null).CheckError();
            var properties = new ExtensionProperties[count];
            // fixed pins the array so the runtime can write through the pointer for the length of
            // the call.
            fixed (ExtensionProperties* pointer = properties) {
                // Each output element must carry its Type tag before the fill call, since OpenXR
                // checks the tag of every struct it writes.
                for (var i = 0; i < count; i++)
                    pointer[i].Type = StructureType.ExtensionProperties;
                xrEnumerateInstanceExtensionProperties(null, count, out count, pointer).CheckError();
            }
            // The Extension enum acts as the filter: a runtime extension whose name parses to no
            // member is neither recorded here nor enabled below.
            _supportedExtensions = new HashSet<Extension>();
            foreach (var property in properties) {
                if (Enum.TryParse(property.ExtensionName, out Extension extension))
                    _supportedExtensions.Add(extension);
            }

            // Each name is copied to unmanaged ANSI memory because InstanceCreateInfo takes a raw
            // array of char pointers. The finally block frees every copy, which works because
            // OpenXR reads the strings only during xrCreateInstance.
            var extensionNames = _supportedExtensions.Select(e => Marshal.StringToHGlobalAnsi(e.ToString())).ToArray();
            try {
                fixed (IntPtr* names = extensionNames) {
                    // The pointer array stays pinned only inside this fixed block, so
                    // xrCreateInstance has to be called within it.
                    var instanceCreateInfo = new InstanceCreateInfo {
                        Type = StructureType.InstanceCreateInfo,
                        ApplicationInfo = new ApplicationInfo { ApplicationName = applicationName, EngineName = "Xenko", ApiVersion = CurrentApiVersion },
                        EnabledExtensionCount = extensionNames.Length,
                        EnabledExtensionNames = (IntPtr)names,
                    };
                    // _instance is set here. StringToPath, action creation, GetSystemId and the
                    // event loop all depend on it, so nothing that uses the instance may move
                    // above this line.
                    xrCreateInstance(ref instanceCreateInfo, out _instance).CheckError();
                }
            } finally {
                foreach (var name in extensionNames)
                    Marshal.FreeHGlobal(name);
            }

            // The platform decides how GetSystemProperties chains its feature structs, so it is read
            // first from the system name alone.
            _systemId = GetSystemId(FormFactor.HeadMountedDisplay);
            // This first read chains no extension structs; it only needs the system name that
            // selects Platform.
            var systemProperties = SystemProperties.Default;
            xrGetSystemProperties(_instance, _systemId, ref systemProperties).CheckError();
            Model = systemProperties.SystemName;
            // Enum.GetNames lists names in value order, so if the system name contains two member
            // names the lower-valued one wins. With no match, FirstOrDefault yields
            // default(Platform). A member name written in a different case inside the system name
            // still matches.
            Platform = Enum.GetNames(typeof(Platform)).Where(name => Model.Contains(name, StringComparison.OrdinalIgnoreCase)).Select(Enum.Parse<Platform>).FirstOrDefault();

            // OpenXR requires the OpenGL ES graphics requirements to be queried before a session
            // bound to that API is created. The function is an extension entry point, fetched here
            // without the delegate cache.
            if (IsExtensionSupported(Extension.XR_KHR_opengl_es_enable)) {
                var requirements = GraphicsRequirementsOpenGLESKHR.Default;
                GetInstanceProcAddr<xrGetOpenGLESGraphicsRequirementsKHR>(false)(_instance, _systemId, ref requirements).CheckError();
            }
            // The EGL handles passed in go straight to the runtime, so the session shares the
            // caller's existing EGL display and context.
            var graphicsBinding = new GraphicsBindingOpenGLESAndroidKHR {
                Type = StructureType.GraphicsBindingOpenGLESAndroidKHR,
                Display = eglDisplay,
                Config = eglConfig,
                Context = eglContext,
            };
            // Next holds the address of the stack local graphicsBinding. That is valid because
            // xrCreateSession runs in this same scope and reads the chain only during the call.
            var sessionCreateInfo = new SessionCreateInfo {
                Type = StructureType.SessionCreateInfo,
                Next = (IntPtr)(&graphicsBinding),
                SystemId = _systemId,
            };
            xrCreateSession(_instance, ref sessionCreateInfo, out var sessionPointer).CheckError();

            // Actions are created and their bindings suggested before the Session wrapper exists;
            // OpenXR accepts suggestions only before action sets are attached to a session.
            CreateControllerActions();
            // _session is the object PollEvents writes into, so events must not be polled before
            // this assignment.
            _session = new Session(sessionPointer);
            return _session;
        }

        /// <summary>
        /// The pose and haptic actions take both hands as subaction paths; every button, trigger and
        /// stick has an action per hand. All are suggested for the Touch controller profile, which
        /// has no trigger click and no right menu button, so those actions stay zero.
        /// </summary>
        private static unsafe void CreateControllerActions() {
            // These prefixes build the per-hand binding paths. The subaction paths on the next
            // lines have no trailing slash because they name the hand itself.
            const string left = "/user/hand/left/", right = "/user/hand/right/";
            LeftHandPath = StringToPath("/user/hand/left");
            RightHandPath = StringToPath("/user/hand/right");
            // Every action in this method belongs to this set, including those made through
            // CreateActionBinding, which reads ControllerActionSet. This assignment must therefore
            // come before any action is created.
            ControllerActionSet = CreateActionSet(0, "controllers", "Controllers");

            // Two subaction path atoms, left then right, on the stack. CreateAction reads them
            // only during its call, so stack memory is enough.
            var handPaths = stackalloc IntPtr[] { LeftHandPath, RightHandPath };
            ControllerAimAction = CreateAction(ControllerActionSet, ActionType.PoseInput, "aim_pose", "Aim Pose", 2, (IntPtr)handPaths);
            ControllerPoseAction = CreateAction(ControllerActionSet, ActionType.PoseInput, "grip_pose", "Grip Pose", 2, (IntPtr)handPaths);
            ControllerHapticAction = CreateAction(ControllerActionSet, ActionType.VibrationOutput, "haptic", "Haptic", 2, (IntPtr)handPaths);
            // Ready-made haptic targets: both share one haptic action and differ only in the
            // subaction path that picks the hand.
            LeftHapticActionInfo = new HapticActionInfo { Type = StructureType.HapticActionInfo, Action = ControllerHapticAction, SubactionPath = LeftHandPath };
            RightHapticActionInfo = new HapticActionInfo { Type = StructureType.HapticActionInfo, Action = ControllerHapticAction, SubactionPath = RightHandPath };

            // All suggestions are gathered into one list, because each
            // xrSuggestInteractionProfileBindings call replaces the profile's earlier suggestions
            // and they must therefore go in a single call.
            var bindings = new List<ActionSuggestedBinding>();
            // For each hand, the shared two-hand actions get a binding to that hand's aim pose,
            // grip pose and haptic output. That gives six bindings over three actions.
            foreach (var hand in new[] { left, right }) {
                CreateActionBinding(ControllerAimAction, hand + "input/aim/pose", out var aim);
                CreateActionBinding(ControllerPoseAction, hand + "input/grip/pose", out var grip);
                CreateActionBinding(ControllerHapticAction, hand + "output/haptic", out var haptic);
                bindings.AddRange(new[] { aim, grip, haptic });
            }
            // Creates a one-hand action with no subaction paths, adds its binding to the list and
            // returns the handle, which the caller stores in a field.
            IntPtr Bind(ActionType type, string name, string localizedName, string path) {
                var action = CreateActionBinding(type, name, localizedName, path, out var binding);
                bindings.Add(binding);
                return action;
            }
            // Each handle stored here is later queried by GetInputStateTouch. Together with the
            // six pose and haptic bindings above, these 23 calls make 29 suggested bindings.
            _xClick = Bind(ActionType.BooleanInput, "x_click", "X Click", left + "input/x/click");
            _xTouch = Bind(ActionType.BooleanInput, "x_touch", "X Touch", left + "input/x/touch");
            _yClick = Bind(ActionType.BooleanInput, "y_click", "Y Click", left + "input/y/click");
            _yTouch = Bind(ActionType.BooleanInput, "y_touch", "Y Touch", left + "input/y/touch");
            _leftMenuClick = Bind(ActionType.BooleanInput, "left_menu_click", "Left Menu", left + "input/menu/click");
            _leftSqueezeValue = Bind(ActionType.FloatInput, "left_squeeze_value", "Left Grip", left + "input/squeeze/value");
            _leftTriggerValue = Bind(ActionType.FloatInput, "left_trigger_value", "Left Trigger", left + "input/trigger/value");
            _leftTriggerTouch = Bind(ActionType.FloatInput, "left_trigger_touch", "Left Trigger Touch", left + "input/trigger/touch");
            _leftThumbstick = Bind(ActionType.Vector2fInput, "left_thumbstick", "Left Thumbstick", left + "input/thumbstick");
            _leftThumbstickClick = Bind(ActionType.BooleanInput, "left_thumbstick_click", "Left Thumbstick Click", left + "input/thumbstick/click");
            _leftThumbstickTouch = Bind(ActionType.BooleanInput, "left_thumbstick_touch", "Left Thumbstick Touch", left + "input/thumbstick/touch");
            _leftThumbrestTouch = Bind(ActionType.BooleanInput, "left_thumbrest_touch", "Left Thumbrest Touch", left + "input/thumbrest/touch");
            _aClick = Bind(ActionType.BooleanInput, "a_click", "A Click", right + "input/a/click");
            _aTouch = Bind(ActionType.BooleanInput, "a_touch", "A Touch", right + "input/a/touch");
            _bClick = Bind(ActionType.BooleanInput, "b_click", "B Click", right + "input/b/click");
            _bTouch = Bind(ActionType.BooleanInput, "b_touch", "B Touch", right + "input/b/touch");
            _rightSqueezeValue = Bind(ActionType.FloatInput, "right_squeeze_value", "Right Grip", right + "input/squeeze/value");
            _rightTriggerValue = Bind(ActionType.FloatInput, "right_trigger_value", "Right Trigger", right + "input/trigger/value");
            _rightTriggerTouch = Bind(ActionType.FloatInput, "right_trigger_touch", "Right Trigger Touch", right + "input/trigger/touch");
            _rightThumbstick = Bind(ActionType.Vector2fInput, "right_thumbstick", "Right Thumbstick", right + "input/thumbstick");
            _rightThumbstickClick = Bind(ActionType.BooleanInput, "right_thumbstick_click", "Right Thumbstick Click", right + "input/thumbstick/click");
            _rightThumbstickTouch = Bind(ActionType.BooleanInput, "right_thumbstick_touch", "Right Thumbstick Touch", right + "input/thumbstick/touch");
            _rightThumbrestTouch = Bind(ActionType.BooleanInput, "right_thumbrest_touch", "Right Thumbrest Touch", right + "input/thumbrest/touch");

            // The array is pinned so that SuggestedBindings can point at it for the length of the
            // native call.
            var suggestedBindings = bindings.ToArray();
            fixed (ActionSuggestedBinding* pointer = suggestedBindings) {
                var suggested = new InteractionProfileSuggestedBinding {
                    Type = StructureType.InteractionProfileSuggestedBinding,
                    InteractionProfile = StringToPath("/interaction_profiles/oculus/touch_controller"),
                    CountSuggestedBindings = suggestedBindings.Length,
                    SuggestedBindings = (IntPtr)pointer,
                };
                xrSuggestInteractionProfileBindings(_instance, ref suggested).CheckError();
            }
        }

        /// <summary>
        /// Builds a SystemGetInfo for the form factor and returns the id that the runtime writes.
        /// It needs the _instance created by Initialize.
        /// </summary>
        public static long GetSystemId(FormFactor formFactor) {
            SystemGetInfo systemGetInfo = new SystemGetInfo(formFactor);
            xrGetSystem(_instance, ref systemGetInfo, out var systemId);
            return systemId;
        }

        /// <summary>
        /// Each struct starts from its Default value and is linked through Next, so one
        /// xrGetSystemProperties call fills them all. The support flags are then folded into
        /// Features, and the space warp recommendation becomes motionDepthImageRectSize.
        /// </summary>
        public static unsafe SystemProperties GetSystemProperties(out Size2 motionDepthImageRectSize, out Features supportedFeatures) {
            SystemProperties systemProperties = SystemProperties.Default;
            SystemHandTrackingPropertiesEXT handTrackingProperties = SystemHandTrackingPropertiesEXT.Default;
            SystemSpaceWarpPropertiesFB spaceWarpProperties = SystemSpaceWarpPropertiesFB.Default;
            SystemFaceTrackingPropertiesFB faceTrackingProperties = SystemFaceTrackingPropertiesFB.Default;
            SystemFaceTrackingProperties2FB faceTracking2Properties = SystemFaceTrackingProperties2FB.Default;
            SystemEyeTrackingPropertiesFB eyeTrackingProperties = SystemEyeTrackingPropertiesFB.Default;
            SystemBodyTrackingPropertiesFB bodyTrackingProperties = SystemBodyTrackingPropertiesFB.Default;
            SystemPropertiesBodyTrackingFullBodyMeta fullBodyTrackingProperties = SystemPropertiesBodyTrackingFullBodyMeta.Default;
            SystemPropertiesBodyTrackingCalibrationMETA bodyTrackingCalibrationProperties = SystemPropertiesBodyTrackingCalibrationMETA.Default;
            SystemPropertiesBodyTrackingFidelityMETA bodyTrackingFidelityProperties = SystemPropertiesBodyTrackingFidelityMETA.Default;
            SystemSpatialEntityProperties spatialEntityProperties = SystemSpatialEntityProperties.Default;
            SystemSpacePersistenceProperties spacePersistenceProperties = SystemSpacePersistenceProperties.Default;
            SystemSpaceDiscoveryProperties spaceDiscoveryProperties = SystemSpaceDiscoveryProperties.Default;
            SystemBodyTrackingPropertiesBD bodyTrackingProperties_BD = SystemBodyTrackingPropertiesBD.Default;
            SystemDynamicObjectTrackerProperties objectTrackerProperties = SystemDynamicObjectTrackerProperties.Default;
            SystemDynamicObjectKeyboardProperties objectKeyboardProperties = SystemDynamicObjectKeyboardProperties.Default;
            SystemEyeTrackingPropertiesANDROID eyeTrackingProperties_ANDROID = SystemEyeTrackingPropertiesANDROID.Default;
            SystemFaceTrackingPropertiesANDROID faceTrackingProperties_ANDROID = SystemFaceTrackingPropertiesANDROID.Default;

            // Hand tracking is always chained. The other structs are chained only when Platform is
            // not Pico; otherwise they keep their Default contents, and those contents feed the
            // flags below unchanged.
            systemProperties.Next = (IntPtr)(&handTrackingProperties);
            if (Platform != Platform.Pico) {
                handTrackingProperties.Next = (IntPtr)(&spaceWarpProperties);
                spaceWarpProperties.Next = (IntPtr)(&faceTrackingProperties);
                faceTrackingProperties.Next = (IntPtr)(&faceTracking2Properties);
                faceTracking2Properties.Next = (IntPtr)(&eyeTrackingProperties);
                eyeTrackingProperties.Next = (IntPtr)(&bodyTrackingProperties);
                bodyTrackingProperties.Next = (IntPtr)(&fullBodyTrackingProperties);
                fullBodyTrackingProperties.Next = (IntPtr)(&bodyTrackingCalibrationProperties);
                bodyTrackingCalibrationProperties.Next = (IntPtr)(&bodyTrackingFidelityProperties);
                bodyTrackingFidelityProperties.Next = (IntPtr)(&spatialEntityProperties);
                spatialEntityProperties.Next = (IntPtr)(&spacePersistenceProperties);
                spacePersistenceProperties.Next = (IntPtr)(&spaceDiscoveryProperties);
                spaceDiscoveryProperties.Next = (IntPtr)(&objectTrackerProperties);
                objectTrackerProperties.Next = (IntPtr)(&objectKeyboardProperties);
                objectKeyboardProperties.Next = (IntPtr)(&bodyTrackingProperties_BD);
                bodyTrackingProperties_BD.Next = (IntPtr)(&eyeTrackingProperties_ANDROID);
                eyeTrackingProperties_ANDROID.Next = (IntPtr)(&faceTrackingProperties_ANDROID);
            }
            // Every Next pointer is the address of a local, so the chain is valid only within this
            // method. The structs are read below, before returning.
            xrGetSystemProperties(_instance, _systemId, ref systemProperties);

            // The recommended motion vector image size comes from the space warp struct. When that
            // struct was not chained, it holds whatever Default set.
            motionDepthImageRectSize = new Size2(spaceWarpProperties.RecommendedMotionVectorImageRectWidth, spaceWarpProperties.RecommendedMotionVectorImageRectHeight);
            supportedFeatures = Features.None;
            if (handTrackingProperties.SupportsHandTracking)
                supportedFeatures |= Features.HandTracking;
            // Face tracking counts as supported if the first face struct reports support, the
            // second reports visual or audio support, or the Android face struct reports support.
            if (faceTrackingProperties.SupportsFaceTracking || faceTracking2Properties.SupportsVisualFaceTracking || faceTracking2Properties.SupportsAudioFaceTracking || faceTrackingProperties_ANDROID.SupportsFaceTracking)
                supportedFeatures |= Features.FaceTracking;
            if (eyeTrackingProperties.SupportsEyeTracking || eyeTrackingProperties_ANDROID.SupportsEyeTracking)
                supportedFeatures |= Features.EyeTracking;
            // The support flag in bodyTrackingProperties_BD sets both BodyTracking and
            // FullBodyTracking, whatever the other two body structs say.
            if (bodyTrackingProperties.SupportBodyTracking || bodyTrackingProperties_BD.SupportsBodyTracking)
                supportedFeatures |= Features.BodyTracking;
            if (fullBodyTrackingProperties.SupportsFullBodyTracking || bodyTrackingProperties_BD.SupportsBodyTracking)
                supportedFeatures |= Features.FullBodyTracking;
            if (bodyTrackingCalibrationProperties.SupportsHeightOverride)
                supportedFeatures |= Features.BodyTrackingCalibration;
            if (bodyTrackingFidelityProperties.SupportsBodyTrackingFidelity)
                supportedFeatures |= Features.BodyTrackingFidelity;
            // SpaceDiscovery needs spatial entity, persistence and discovery support all at once;
            // if any one is missing, the flag stays clear.
            if (spatialEntityProperties.SupportsSpatialEntity && spacePersistenceProperties.SupportsSpacePersistence && spaceDiscoveryProperties.SupportsSpaceDiscovery)
                supportedFeatures |= Features.SpaceDiscovery;
            // Keyboard tracking and the passthrough layer are granted together, and only when both
            // tracker and keyboard support are reported.
            if (objectTrackerProperties.SupportsDynamicObjectTracker && objectKeyboardProperties.SupportsDynamicObjectKeyboard)
                supportedFeatures |= Features.KeyboardTracking | Features.PassthroughLayer;

            return systemProperties;
        }

        /// <summary>
        /// Drains the event queue by repeating until xrPollEvent returns anything other than
        /// Success, so every pending event is handled in one call. It needs Initialize to have run,
        /// since it uses _instance and _session.
        /// </summary>
        public static unsafe void PollEvents() {
            EventDataBuffer eventData = new EventDataBuffer();
            while (true) {
                // The runtime overwrites Type with the event's own type. The buffer must therefore
                // be retagged as EventDataBuffer, with Next cleared, before every poll.
                eventData.Type = StructureType.EventDataBuffer;
                eventData.Next = IntPtr.Zero;
                if (xrPollEvent(_instance, ref eventData) != Result.Success)
                    break;
                switch (eventData.Type) {
                    case StructureType.EventDataSessionStateChanged: {
                        // Value casts reinterpret the shared buffer as the specific event struct
                        // and copy it out; this relies on every event struct starting with the
                        // same header as the buffer.
                        var eventSessionStateChanged = *(EventDataSessionStateChanged*)&eventData;
                        _session.State = eventSessionStateChanged.State;
                        break;
                    }
                    case StructureType.EventDataReferenceSpaceChangePending: {
                        _session.OnReferenceSpaceChanging(EventArgs.Empty);
                        break;
                    }
                    case StructureType.EventDataUserPresenceChangedEXT: {
                        var eventUserPresenceChanged = *(EventDataUserPresenceChanged*)&eventData;
                        _session.IsUserPresent = eventUserPresenceChanged.IsUserPresent;
                        break;
                    }
                    case StructureType.EventDataBoundaryVisibilityChangedMETA: {
                        var eventBoundaryVisibilityChanged = *(EventDataBoundaryVisibilityChanged*)&eventData;
                        _session.BoundaryVisibility = eventBoundaryVisibilityChanged.BoundaryVisibility;
                        break;
                    }
                    // The two completion kinds share one handler, which views the buffer as the
                    // discovery struct; the two results-available kinds below are grouped the same
                    // way.
                    case StructureType.EventDataSpaceQueryComplete:
                    case StructureType.EventDataSpaceDiscoveryCompleted: {
                        // Pointer cases hand the handler a view into eventData, which the next
                        // xrPollEvent overwrites. Handlers must copy what they need before
                        // returning.
                        var eventSpaceDiscoveryComplete = (EventDataSpaceDiscoveryComplete*)&eventData;
                        _session.OnSpaceQueryComplete(eventSpaceDiscoveryComplete);
                        break;
                    }
                    case StructureType.EventDataSpaceQueryResultsAvailable:
                    case StructureType.EventDataSpaceDiscoveryResultsAvailable: {
                        var eventSpaceDiscoveryResultsAvailable = (EventDataSpaceDiscoveryResultsAvailable*)&eventData;
                        _session.OnSpaceQueryResultsAvailable(eventSpaceDiscoveryResultsAvailable);
                        break;
                    }
                    case StructureType.EventDataSpacesSaveResult: {
                        var eventSpacesSaveResult = (EventDataSpacesSaveResult*)&eventData;
                        _session.OnSpacesSaveResult(eventSpacesSaveResult);
                        break;
                    }
                    case StructureType.EventDataSpacesEraseResult: {
                        var eventSpacesEraseResult = (EventDataSpacesEraseResult*)&eventData;
                        _session.OnSpacesEraseResult(eventSpacesEraseResult);
                        break;
                    }
                    case StructureType.EventDataSpatialAnchorCreateComplete: {
                        var eventSpatialAnchorCreateComplete = (EventDataSpatialAnchorCreateComplete*)&eventData;
                        _session.OnSpatialAnchorCreateComplete(eventSpatialAnchorCreateComplete);
                        break;
                    }
                    case StructureType.EventDataSpaceSetStatusComplete: {
                        var eventSpaceSetStatusComplete = (EventDataSpaceSetStatusComplete*)&eventData;
                        _session.OnSpaceSetStatusComplete(eventSpaceSetStatusComplete);
                        break;
                    }
                    case StructureType.EventDataDynamicObjectTrackerCreateResult: {
                        var eventDynamicObjectTrackerCreateResult = (EventDataDynamicObjectTrackerCreateResult*)&eventData;
                        _session.OnDynamicObjectTrackerCreateResult(eventDynamicObjectTrackerCreateResult);
                        break;
                    }
                    case StructureType.EventDataDynamicObjectSetTrackedClassesResult: {
                        var eventDynamicObjectSetTrackedClassesResult = (EventDataDynamicObjectSetTrackedClassesResult*)&eventData;
                        _session.OnDynamicObjectSetTrackedClassesResult(eventDynamicObjectSetTrackedClassesResult);
                        break;
                    }
                    // Any other event type is dropped, and the loop polls again.
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// FovF holds angles in radians measured from the view axis, so left and down are usually
        /// negative. Their tangents become signed extents on a plane at distance one. Example: 45
        /// degrees in each direction gives tangents -1, 1, 1 and -1.
        /// </summary>
        public static Matrix CreateProjection(in FovF fov, float nearZ, float farZ) {
            float tanAngleLeft = (float)Math.Tan(fov.AngleLeft);
            float tanAngleRight = (float)Math.Tan(fov.AngleRight);

            float tanAngleUp = (float)Math.Tan(fov.AngleUp);
            float tanAngleDown = (float)Math.Tan(fov.AngleDown);

            return CreateProjection(tanAngleLeft, tanAngleRight, tanAngleUp, tanAngleDown, nearZ, farZ);
        }

        /// <summary>
        /// FovPort stores all four tangents as positive magnitudes, so left and down are negated to
        /// match the signed form. Example: LeftTan 1.2 becomes -1.2.
        /// </summary>
        public static Matrix CreateProjection(in FovPort fov, float nearZ, float farZ) {
            return CreateProjection(-fov.LeftTan, fov.RightTan, fov.UpTan, -fov.DownTan, nearZ, farZ);
        }

        /// <summary>
        /// Builds an off-center perspective matrix in row-vector layout. View space looks down
        /// negative Z: M34 = -1 puts -z into w. Clip Z runs from -1 at the near plane to 1 at the
        /// far plane. The tangents mark the frustum edges on the plane z = -1, and a zero width or
        /// height divides by zero.
        /// </summary>
        public static Matrix CreateProjection(float tanAngleLeft, float tanAngleRight, float tanAngleUp, float tanAngleDown, float nearZ, float farZ) {
            float tanAngleWidth = tanAngleRight - tanAngleLeft;

            // Set to tanAngleDown - tanAngleUp for a clip space with positive Y down (Vulkan).
            // Set to tanAngleUp - tanAngleDown for a clip space with positive Y up (OpenGL / D3D / Metal).
            float tanAngleHeight = tanAngleUp - tanAngleDown;

            // Normal projection
            // Scale and offset to convert from tanAngle space to UV
            float offsetZ = nearZ;
            // Every element is assigned in both branches below, which is what allows the struct to
            // be returned without an initializer.
            Matrix result;

            // A far plane at or in front of the near plane selects the infinite form, so passing
            // farZ 0 asks for it. Example: nearZ 0.1 gives M33 -1 and M43 -0.2, which maps z =
            // -0.1 to NDC -1 and sends distant points toward 1.
            if (farZ <= nearZ) {
                // place the far plane at infinity
                result.M11 = 2 / tanAngleWidth;
                result.M12 = 0;
                result.M13 = 0;
                result.M14 = 0;

                result.M21 = 0;
                result.M22 = 2 / tanAngleHeight;
                result.M23 = 0;
                result.M24 = 0;

                // M31 and M32 shift the center for asymmetric frusta. With tangents -1 and 1, M11
                // is 1 and M31 is 0; with -0.8 and 1.2, M31 is 0.4 / 2 = 0.2.
                result.M31 = (tanAngleRight + tanAngleLeft) / tanAngleWidth;
                result.M32 = (tanAngleUp + tanAngleDown) / tanAngleHeight;
                result.M33 = -1;
                result.M34 = -1;

                result.M41 = 0;
                result.M42 = 0;
                result.M43 = -(nearZ + offsetZ);
                result.M44 = 0;
            } else {
                // normal projection
                result.M11 = 2 / tanAngleWidth;
                result.M12 = 0;
                result.M13 = 0;
                result.M14 = 0;

                result.M21 = 0;
                result.M22 = 2 / tanAngleHeight;
                result.M23 = 0;
                result.M24 = 0;

                result.M31 = (tanAngleRight + tanAngleLeft) / tanAngleWidth;
                result.M32 = (tanAngleUp + tanAngleDown) / tanAngleHeight;
                // Example: nearZ 0.1 and farZ 100 give M33 = -100.1 / 99.9 ≈ -1.002 and M43 = -20
                // / 99.9 ≈ -0.2002. A point at z = -0.1 then lands at NDC -1, and one at z = -100
                // lands at 1.
                result.M33 = -(farZ + offsetZ) / (farZ - nearZ);
                result.M34 = -1;

                result.M41 = 0;
                result.M42 = 0;
                result.M43 = -(farZ * (nearZ + offsetZ)) / (farZ - nearZ);
                result.M44 = 0;
            }
            return result;
        }

        /// <summary>
        /// Interns the string as a path atom under _instance. The same string yields the same atom,
        /// so results can be compared directly with atoms such as LeftHandPath.
        /// </summary>
        public static IntPtr StringToPath(string pathString) {
            xrStringToPath(_instance, pathString, out var path).CheckError();
            return path;
        }

        /// <summary>
        /// The 256-byte stack buffer matches MaxPathLength. The count the runtime reports includes
        /// the terminating null, so count - 1 bytes are decoded. Example: "/user/hand/left" reports
        /// 16 and decodes 15 bytes.
        /// </summary>
        public static unsafe string PathToString(IntPtr path) {
            byte* buffer = stackalloc byte[256];
            xrPathToString(_instance, path, 256, out var count, (IntPtr)buffer).CheckError();
            return Encoding.UTF8.GetString(buffer, count - 1);
        }

        /// <summary>
        /// The current API version.
        /// </summary>
        public static readonly XrVersion CurrentApiVersion = new XrVersion(1, 0, 23);
        /// <summary>
        /// These three constants repeat the numbers in CurrentApiVersion, which Initialize sends as
        /// the requested API version, so they must change together.
        /// </summary>
        public const int MajorVersion = 1;
        public const int MinorVersion = 0;
        public const int PatchVersion = 23;
        /// <summary>
        /// Every DllImport below resolves against this loader library name.
        /// </summary>
        internal const string LibName = "libopenxr_loader";

        public const int FaceExpressionCount = 63;
        public const int FaceExpression2Count = 70;
        public const int FaceConfidenceCount = 2;
        public const int BodyJointCount = 70;
        public const int FullBodyJointCount = 84;

        public const int MaxExtensionNameSize = 128;
        public const int MaxApiLayerNameSize = 256;
        public const int MaxApiLayerDescriptionSize = 256;
        public const int MaxSystemNameSize = 256;
        public const int MaxApplicationNameSize = 128;
        public const int MaxEngineNameSize = 128;
        public const int MaxRuntimeNameSize = 128;

        public const int MaxPathLength = 256;
        public const int MaxStructureNameSize = 64;
        public const int MaxResultStringSize = 64;

        public const int MinCompositionLayersSupported = 16;

        public const int MaxActionSetNameSize = 64;
        public const int MaxLocalizedActionSetNameSize = 128;

        public const int MaxActionNameSize = 64;
        public const int MaxLocalizedActionNameSize = 128;

        public const int MaxKeyboardTrackingNameSize = 128;

        public const int MaxRenderModelNameSize = 64;
        public const int NullRenderModelKey = 0;

        public const int HandJointCount = 26;

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe Result xrEnumerateApiLayerProperties(int propertyCapacityInput, out int propertyCountOutput, ApiLayerProperties* properties);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe Result xrEnumerateInstanceExtensionProperties(string layerName, int propertyCapacityInput, out int propertyCountOutput, ExtensionProperties* properties);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        private static extern Result xrCreateInstance(ref InstanceCreateInfo createInfo, out IntPtr instance);

        /// <summary>
        /// Extension functions are not exported by the loader and are reached through this call,
        /// which GetDelegate wraps.
        /// </summary>
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        private static extern Result xrGetInstanceProcAddr(IntPtr instance, string name, out IntPtr function);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        private static extern Result xrGetSystem(IntPtr instance, ref SystemGetInfo getInfo, out long systemId);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        private static extern Result xrGetSystemProperties(IntPtr instance, long systemId, ref SystemProperties properties);

        /// <summary>
        /// The delegate type's name must equal the OpenXR function name, because GetDelegate looks
        /// the function up by type.Name.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate Result xrGetOpenGLESGraphicsRequirementsKHR(IntPtr instance, long systemId, ref GraphicsRequirementsOpenGLESKHR graphicsRequirements);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        private static extern Result xrCreateSession(IntPtr instance, ref SessionCreateInfo createInfo, out IntPtr session);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        private static extern Result xrDestroySession(IntPtr session);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        private static extern Result xrPollEvent(IntPtr instance, ref EventDataBuffer eventData);

        [DllImport(LibName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern Result xrStringToPath(IntPtr instance, string pathString, out IntPtr path);

        [DllImport(LibName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern Result xrPathToString(IntPtr instance, IntPtr path, int bufferCapacityInput, out int bufferCountOutput, IntPtr pathString);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        private static extern Result xrCreateActionSet(IntPtr instance, ref ActionSetCreateInfo createInfo, out IntPtr actionSet);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        private static extern Result xrCreateActionSpace(IntPtr session, ref ActionSpaceCreateInfo createInfo, out IntPtr space);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        private static extern Result xrCreateAction(IntPtr actionSet, ref ActionCreateInfo createInfo, out IntPtr action);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        private static extern Result xrSuggestInteractionProfileBindings(IntPtr instance, ref InteractionProfileSuggestedBinding suggestedBindings);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        private static extern Result xrGetActionStateBoolean(IntPtr session, ref ActionStateGetInfo getInfo, ref ActionStateBoolean actionState);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        private static extern Result xrGetActionStateFloat(IntPtr session, ref ActionStateGetInfo getInfo, ref ActionStateFloat actionState);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        private static extern Result xrGetActionStateVector2f(IntPtr session, ref ActionStateGetInfo getInfo, ref ActionStateVector2F actionState);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        private static extern Result xrGetActionStatePose(IntPtr session, ref ActionStateGetInfo getInfo, ref ActionStatePose actionState);

        /// <summary>
        /// Keyed by delegate type. Entries stay bound to whichever instance existed when they were
        /// first looked up.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, Delegate> _delegates = new ConcurrentDictionary<Type, Delegate>();

        /// <summary>
        /// Returns a callable for the extension function whose name matches TDelegate. With
        /// caching, the first lookup per type is stored in _delegates and reused. With useCache
        /// false, each call resolves the function again and stores nothing. Under concurrent first
        /// use, GetOrAdd may run GetDelegate more than once, but only one result is kept.
        /// </summary>
        internal static TDelegate GetInstanceProcAddr<TDelegate>(bool useCache = true)
            where TDelegate : Delegate {
            Type delegateType = typeof(TDelegate);

            return (TDelegate)(object)(useCache
                ? _delegates.GetOrAdd(delegateType, GetDelegate)
                : GetDelegate(delegateType));
        }

        /// <summary>
        /// Resolves the function pointer against _instance, so it can only succeed after Initialize
        /// has created the instance. The pointer is then wrapped as a managed delegate of the
        /// requested type.
        /// </summary>
        private static Delegate GetDelegate(Type type) {
            xrGetInstanceProcAddr(_instance, type.Name, out IntPtr procPtr).CheckError();

            return Marshal.GetDelegateForFunctionPointer(procPtr, type);
        }

        /// <summary>
        /// Path atoms for the two hands, set in CreateControllerActions. They serve as subaction
        /// paths for the pose and haptic actions and as the keys IsControllerActive picks between.
        /// </summary>
        public static IntPtr LeftHandPath {
            get; private set;
        }

        public static IntPtr RightHandPath {
            get; private set;
        }

        /// <summary>
        /// The set holding every controller action; created with priority 0.
        /// </summary>
        public static IntPtr ControllerActionSet {
            get; private set;
        }

        /// <summary>
        /// Both pose actions take left and right subaction paths. ControllerPoseAction, the grip
        /// pose, is also the action IsControllerActive reads.
        /// </summary>
        public static IntPtr ControllerAimAction {
            get; private set;
        }

        public static IntPtr ControllerPoseAction {
            get; private set;
        }

        public static IntPtr ControllerHapticAction {
            get; private set;
        }

        /// <summary>
        /// Prebuilt haptic targets, one per hand, that share ControllerHapticAction and differ only
        /// in SubactionPath.
        /// </summary>
        public static HapticActionInfo LeftHapticActionInfo {
            get; private set;
        }

        public static HapticActionInfo RightHapticActionInfo {
            get; private set;
        }

        /// <summary>
        /// Creates an action set under _instance with the given priority, passing the internal and
        /// localized names through the create struct, and returns its handle.
        /// </summary>
        internal static IntPtr CreateActionSet(int priority, string name, string localizedName) {
            ActionSetCreateInfo actionSetCI = new ActionSetCreateInfo() {
                Type = StructureType.ActionSetCreateInfo,
                ActionSetName = name,
                LocalizedActionSetName = localizedName,
                Priority = priority
            };

            xrCreateActionSet(_instance, ref actionSetCI, out IntPtr actionSet).CheckError();
            return actionSet;
        }

        /// <summary>
        /// Creates a space that follows a pose action for one subaction path. The identity pose
        /// makes the space origin the action's pose itself. Unlike the instance-level calls, this
        /// needs a session handle.
        /// </summary>
        internal static IntPtr CreateActionSpace(IntPtr session, IntPtr action, IntPtr subactionPath) {
            var actionSpaceCI = new ActionSpaceCreateInfo() {
                Type = StructureType.ActionSpaceCreateInfo,
                Action = action,
                SubactionPath = subactionPath,
                PoseInActionSpace = Pose.Identity,
            };
            xrCreateActionSpace(session, ref actionSpaceCI, out IntPtr actionSpace).CheckError();
            return actionSpace;
        }

        /// <summary>
        /// A zero countSubactionPaths forces the pointer to null, so callers may pass anything
        /// alongside a count of 0. With a count of 2, the pointer must address two path atoms for
        /// the duration of the call.
        /// </summary>
        internal static IntPtr CreateAction(IntPtr actionSet, ActionType type, string name, string localizedName, int countSubactionPaths, IntPtr subactionsPaths) {
            ActionCreateInfo actionCreateInfo = new ActionCreateInfo() {
                Type = StructureType.ActionCreateInfo,
                ActionType = type,
                ActionName = name,
                LocalizedActionName = localizedName,
                CountSubactionPaths = countSubactionPaths,
                SubactionPaths = countSubactionPaths > 0 ? subactionsPaths : IntPtr.Zero,
            };

            xrCreateAction(actionSet, ref actionCreateInfo, out var action).CheckError();
            return action;
        }

        /// <summary>
        /// Index 0 is the left hand and any other value the right. The controller counts as active
        /// when the grip pose action reports IsActive for that hand.
        /// </summary>
        internal static bool IsControllerActive(IntPtr session, int index) {
            return GetActionStatePose(session, ControllerPoseAction, (index == 0) ? LeftHandPath : RightHandPath);
        }

        /// <summary>
        /// Fills a fresh state from the per-hand actions: index 0 reads the left set, and any other
        /// value the right. Buttons and touches are OR-ed into flags first, then the raw trigger,
        /// grip and stick values are copied.
        /// </summary>
        internal static void GetInputStateTouch(IntPtr session, int index, out InputStateTouch state) {
            state = new InputStateTouch();
            if (index == 0) {
                // Left Controller Buttons
                if (GetActionStateBoolean(session, _xClick)) {
                    state.Buttons |= Button.X;
                }
                // The zero checks skip the query when a handle was never created.
                // CreateControllerActions sets these touch handles, so after Initialize the query
                // runs.
                if (_xTouch != IntPtr.Zero && GetActionStateBoolean(session, _xTouch)) {
                    state.Touches |= Touch.X;
                }

                if (GetActionStateBoolean(session, _yClick)) {
                    state.Buttons |= Button.Y;
                }
                if (_yTouch != IntPtr.Zero && GetActionStateBoolean(session, _yTouch)) {
                    state.Touches |= Touch.Y;
                }

                // Left Controller Shared
                if (GetActionStateBoolean(session, _leftThumbstickClick)) {
                    state.Buttons |= Button.LThumb;
                }
                if (GetActionStateBoolean(session, _leftThumbstickTouch)) {
                    state.Touches |= Touch.LThumb;
                }
                if (_leftThumbrestTouch != IntPtr.Zero && GetActionStateBoolean(session, _leftThumbrestTouch)) {
                    state.Touches |= Touch.LThumbRest;
                }

                // _leftTriggerClick is never created, so the else branch decides the button from
                // the analog value: 0.9 sets Trigger, while 0.85 or below does not.
                if (_leftTriggerClick != IntPtr.Zero) {
                    if (GetActionStateBoolean(session, _leftTriggerClick)) {
                        state.Buttons |= Button.Trigger;
                    }
                }
                else if (GetActionStateFloat(session, _leftTriggerValue) > 0.85f) {
                    state.Buttons |= Button.Trigger;
                }
                // Trigger touch is compared exactly: 1.0 sets IndexTrigger, 0.0 sets
                // IndexPointing, and anything in between sets neither.
                float leftTriggerTouch = GetActionStateFloat(session, _leftTriggerTouch);
                if (leftTriggerTouch == 1.0f) {
                    state.Touches |= Touch.IndexTrigger;
                }
                else if (leftTriggerTouch == 0.0f) {
                    state.Touches |= Touch.IndexPointing;
                }
                // The grip button uses the same 0.85 threshold, applied to the squeeze value.
                if (GetActionStateFloat(session, _leftSqueezeValue) > 0.85f) {
                    state.Buttons |= Button.GripTrigger;
                }

                if (GetActionStateBoolean(session, _leftMenuClick)) {
                    state.Buttons |= Button.Menu;
                }
                // No touch for Menu exists, but we get click

                if ((state.Touches & (Touch.X | Touch.Y | Touch.LThumb | Touch.LThumbRest)) == 0) {
                    state.Touches |= Touch.ThumbUp;
                }

                // The raw analog values are fresh queries made after the flags, so they come from
                // separate runtime calls.
                state.IndexTrigger = GetActionStateFloat(session, _leftTriggerValue);
                state.GripTrigger = GetActionStateFloat(session, _leftSqueezeValue);
                state.Joystick = GetActionStateVector2F(session, _leftThumbstick);

            }
            else {
                // Right Controller Buttons
                if (GetActionStateBoolean(session, _aClick)) {
                    state.Buttons |= Button.A;
                }
                if (_aTouch != IntPtr.Zero && GetActionStateBoolean(session, _aTouch)) {
                    state.Touches |= Touch.A;
                }

                if (GetActionStateBoolean(session, _bClick)) {
                    state.Buttons |= Button.B;
                }
                if (_bTouch != IntPtr.Zero && GetActionStateBoolean(session, _bTouch)) {
                    state.Touches |= Touch.B;
                }

                // Right Controller Shared
                if (GetActionStateBoolean(session, _rightThumbstickClick)) {
                    state.Buttons |= Button.RThumb;
                }
                if (GetActionStateBoolean(session, _rightThumbstickTouch)) {
                    state.Touches |= Touch.RThumb;
                }
                if (_rightThumbrestTouch != IntPtr.Zero && GetActionStateBoolean(session, _rightThumbrestTouch)) {
                    state.Touches |= Touch.RThumbRest;
                }

                // Mirrors the left-hand trigger logic: _rightTriggerClick is never created, so the
                // 0.85 threshold on the value decides.
                if (_rightTriggerClick != IntPtr.Zero) {
                    if (GetActionStateBoolean(session, _rightTriggerClick)) {
                        state.Buttons |= Button.Trigger;
                    }
                }
                else if (GetActionStateFloat(session, _rightTriggerValue) > 0.85f) {
                    state.Buttons |= Button.Trigger;
                }
                float rightTriggerTouch = GetActionStateFloat(session, _rightTriggerTouch);
                if (rightTriggerTouch == 1.0f) {
                    state.Touches |= Touch.IndexTrigger;
                }
                else if (rightTriggerTouch == 0.0f) {
                    state.Touches |= Touch.IndexPointing;
                }
                if (GetActionStateFloat(session, _rightSqueezeValue) > 0.85f) {
                    state.Buttons |= Button.GripTrigger;
                }

                // Because _rightMenuClick stays zero, Button.Menu is only ever reported for the
                // left controller.
                if (_rightMenuClick != IntPtr.Zero && GetActionStateBoolean(session, _rightMenuClick)) {
                    state.Buttons |= Button.Menu;
                }
                // No touch for Menu exists, but we get click

                if ((state.Touches & (Touch.A | Touch.B | Touch.RThumb | Touch.RThumbRest)) == 0) {
                    state.Touches |= Touch.ThumbUp;
                }

                state.IndexTrigger = GetActionStateFloat(session, _rightTriggerValue);
                state.GripTrigger = GetActionStateFloat(session, _rightSqueezeValue);
                state.Joystick = GetActionStateVector2F(session, _rightThumbstick);
            }
        }

        /// <summary>
        /// Makes a new one-hand action in ControllerActionSet with no subaction paths, pairs it
        /// with the path atom for bindingPath, and hands the pair back through binding for the
        /// caller to collect.
        /// </summary>
        private static IntPtr CreateActionBinding(ActionType actionType, string name, string localizedName, string bindingPath, out ActionSuggestedBinding binding) {
            IntPtr action = CreateAction(ControllerActionSet, actionType, name, localizedName, 0, IntPtr.Zero);
            xrStringToPath(_instance, bindingPath, out IntPtr bindingPathRaw).CheckError();
            binding = new ActionSuggestedBinding(action, bindingPathRaw);
            return action;
        }

        /// <summary>
        /// Reuses an existing action, so one action can be bound to several paths, one per hand.
        /// The action comes back unchanged.
        /// </summary>
        private static IntPtr CreateActionBinding(IntPtr action, string bindingPath, out ActionSuggestedBinding binding) {
            xrStringToPath(_instance, bindingPath, out IntPtr bindingPathRaw);
            binding = new ActionSuggestedBinding(action, bindingPathRaw);
            return action;
        }

        /// <summary>
        /// The boolean, float and vector getters leave SubactionPath unset, which fits actions
        /// created without subaction paths. Each native result passes through CheckError before
        /// CurrentState is returned.
        /// </summary>
        private static bool GetActionStateBoolean(IntPtr session, IntPtr action) {
            var actionStateGetInfo = new ActionStateGetInfo() {
                Type = StructureType.ActionStateGetInfo,
                Action = action
            };
            var actionStateBoolean = ActionStateBoolean.Default;

            xrGetActionStateBoolean(session, ref actionStateGetInfo, ref actionStateBoolean).CheckError();

            return actionStateBoolean.CurrentState;
        }

        private static float GetActionStateFloat(IntPtr session, IntPtr action) {
            var actionStateGetInfo = new ActionStateGetInfo() {
                Type = StructureType.ActionStateGetInfo,
                Action = action
            };
            var actionStateFloat = ActionStateFloat.Default;

            xrGetActionStateFloat(session, ref actionStateGetInfo, ref actionStateFloat).CheckError();

            return actionStateFloat.CurrentState;
        }

        /// <summary>
        /// Returns the stick's current x and y as the runtime reports them for this one-hand
        /// action.
        /// </summary>
        private static Stride.Core.Mathematics.Vector2 GetActionStateVector2F(IntPtr session, IntPtr action) {
            var actionStateGetInfo = new ActionStateGetInfo() {
                Type = StructureType.ActionStateGetInfo,
                Action = action
            };
            ActionStateVector2F actionStateVector2F = ActionStateVector2F.Default;

            xrGetActionStateVector2f(session, ref actionStateGetInfo, ref actionStateVector2F).CheckError();

            return actionStateVector2F.CurrentState;
        }

        /// <summary>
        /// Returns only IsActive, not the pose itself, which tells whether the pose action
        /// currently has a bound source for that hand.
        /// </summary>
        private static bool GetActionStatePose(IntPtr session, IntPtr action, IntPtr subactionPath) {
            var actionStateGetInfo = new ActionStateGetInfo() {
                Type = StructureType.ActionStateGetInfo,
                Action = action,
                SubactionPath = subactionPath,
            };
            ActionStatePose actionStatePose = ActionStatePose.Default;

            xrGetActionStatePose(session, ref actionStateGetInfo, ref actionStatePose).CheckError();

            return actionStatePose.IsActive;
        }

        /// <summary>
        /// Action handles filled by CreateControllerActions and read by GetInputStateTouch.
        /// _leftTriggerClick, _rightTriggerClick and _rightMenuClick are never assigned and keep
        /// IntPtr.Zero.
        /// </summary>
        private static IntPtr _xClick;
        private static IntPtr _xTouch;
        private static IntPtr _yClick;
        private static IntPtr _yTouch;
        private static IntPtr _leftMenuClick;
        private static IntPtr _leftSqueezeValue;
        private static IntPtr _leftTriggerValue;
        private static IntPtr _leftTriggerClick;
        private static IntPtr _leftTriggerTouch;
        private static IntPtr _leftThumbstick;
        private static IntPtr _leftThumbstickClick;
        private static IntPtr _leftThumbstickTouch;
        private static IntPtr _leftThumbrestTouch;
        private static IntPtr _aClick;
        private static IntPtr _aTouch;
        private static IntPtr _bClick;
        private static IntPtr _bTouch;
        private static IntPtr _rightMenuClick;
        private static IntPtr _rightSqueezeValue;
        private static IntPtr _rightTriggerValue;
        private static IntPtr _rightTriggerClick;
        private static IntPtr _rightTriggerTouch;
        private static IntPtr _rightThumbstick;
        private static IntPtr _rightThumbstickClick;
        private static IntPtr _rightThumbstickTouch;
        private static IntPtr _rightThumbrestTouch;

        /// <summary>
        /// Shared state set by Initialize. Every wrapper above reads _instance, and all four fields
        /// stay null or zero until Initialize runs.
        /// </summary>
        private static HashSet<Extension> _supportedExtensions = null;
        private static IntPtr _instance = IntPtr.Zero;
        private static Session _session = null;
        private static long _systemId = 0;
    }
}
