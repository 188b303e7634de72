/*
 * Drives an OpenXR session against a runtime whose manifest is found by walking up from the test
 * output folder. It checks what the session reports: device model and extensions, head and
 * controller tracking, hand, body, face and eye data, a passthrough layer, spatial anchors,
 * refresh rates and projection matrices. All tests share one OpenXRSession fixture because XR is
 * static; the fixture sets XR_RUNTIME_JSON in the native environment before XR.Initialize and
 * polls events until the session is focused. Work that needs a predicted display time runs inside
 * Frame, which keeps wait, begin and end in the order OpenXR requires.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using CyveRel.Interfaces;
using Stride.Core.Mathematics;
using Xenko.OpenXR;
using Pose = Xenko.Core.Mathematics.Pose;

namespace CyveRel.Tests;

/// <summary>
/// Sets a variable in the process's native environment, which native code reads with getenv.
/// </summary>
internal static class NativeEnvironment
{
    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    /// <summary>
    /// An overwrite argument of 1 replaces any existing value. The return code of setenv is
    /// ignored.
    /// </summary>
    public static void Set(string name, string value) => setenv(name, value, 1);
}

/// <summary>
/// One session on the stand-in runtime (stubs/openxr-runtime) for all the OpenXR tests: XR is
/// static and the loader keeps one instance per process.
/// </summary>
public sealed class OpenXRSession : IDisposable
{
    public static string RuntimeManifest
    {
        get
        {
            // Starts at the output folder and steps to the parent folder, trimming a trailing
            // slash first, until a folder holds the runtime manifest.
            var folder = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "stubs", "openxr-runtime", "cyverel_runtime.json")))
                folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            return Path.Combine(folder, "stubs", "openxr-runtime", "cyverel_runtime.json");
        }
    }

    public OpenXRSession()
    {
        // This must come before XR.Initialize, because the OpenXR loader reads the variable when
        // the instance is created.
        NativeEnvironment.Set("XR_RUNTIME_JSON", RuntimeManifest);
        Session = XR.Initialize("CyveRel.Tests", 0, 0, 0);
        // Up to ten event polls move the session through its states to Focused. The loop stops
        // early once the session is focused.
        for (var i = 0; i < 10 && Session.State != SessionState.Focused; i++)
            XR.PollEvents();
    }

    public Session Session { get; }

    /// <summary>
    /// Runs one frame: wait, begin, the caller's work with the predicted time, end with no layers.
    /// </summary>
    public unsafe void Frame(Action<long> work)
    {
        // WaitFrame hands back the predicted display time, which both the work and EndFrame must
        // use.
        Session.WaitFrame(out var time);
        Session.BeginFrame();
        work(time);
        // Ending with no layers submits nothing to compose. Polling afterwards lets state changes
        // caused by the frame be handled.
        Session.EndFrame(time, null, 0);
        XR.PollEvents();
    }

    public void Dispose() => Session.Dispose();
}

public class OpenXRTests : IClassFixture<OpenXRSession>
{
    private readonly OpenXRSession _xr;
    /// <summary>
    /// Every test reaches the one shared session through the fixture, so any state a test changes,
    /// such as refresh rate, passthrough or event handlers, is reset by that same test.
    /// </summary>
    private Session Session => _xr.Session;

    public OpenXRTests(OpenXRSession xr) => _xr = xr;

    [Fact]
    public void SetupCreatesTheSessionAndEventsBringItToFocused()
    {
        Assert.Equal("Simulated Quest headset", XR.Model);
        Assert.True(XR.IsExtensionSupported(Extension.XR_FB_passthrough));
        // A known extension reported as unsupported shows that IsExtensionSupported reflects the
        // runtime rather than always answering true.
        Assert.False(XR.IsExtensionSupported(Extension.XR_MSFT_spatial_anchor));
        Assert.True(Session.IsRunning);
        Assert.Equal(SessionState.Focused, Session.State);
        Assert.Equal("/user/hand/left", XR.PathToString(XR.LeftHandPath));
    }

    [Fact]
    public void FrameLoopTracksTheHeadAndRefusesAnUnbegunFrame()
    {
        var poses = new List<Tracking2>();
        // Two frames are run because the next check compares head positions at two predicted
        // times.
        _xr.Frame(time => poses.Add(Session.GetPredictedTracking(time)));
        _xr.Frame(time => poses.Add(Session.GetPredictedTracking(time)));

        Assert.NotEqual(poses[0].HeadPose.Pose.Position, poses[1].HeadPose.Pose.Position);
        Assert.Equal(0.064f, poses[1].GetIPD(), 3);
        Assert.Equal(1.6f, Session.GetFloorHeight(1), 3);
        Assert.Equal(new Size2F(3, 2), Session.GetReferenceBoundsRect(ReferenceSpaceType.Stage));

        unsafe
        {
            // EndFrame called without WaitFrame and BeginFrame is refused by the runtime. The
            // session turns that error result into an OpenXRException whose message includes the
            // code.
            var error = Assert.Throws<OpenXRException>(() => Session.EndFrame(1, null, 0));
            Assert.Contains("-37", error.Message);
        }
    }

    [Fact]
    public void ControllerInputFollowsTheBoundActionsAndHapticsApply()
    {
        InputStateTouch left = default, right = default;
        _xr.Frame(time =>
        {
            // SyncActions must run before action state is read in the frame. The haptic pulse on
            // controller 1 is sent within the same frame.
            Session.SyncActions();
            Session.GetControllerInputState(0, out left);
            Session.GetControllerInputState(1, out right);
            Session.ApplyHapticFeedback(1, 10_000_000, 160, 0.5f);
        });

        Assert.True(Session.IsControllerActive(0) && Session.IsControllerActive(1));
        Assert.Equal(0.5f, left.Joystick.Length(), 3);
        // Button flags must agree with the analog values. A grip or index value above 0.85 sets
        // the matching button flag and any lower value leaves it clear, so the check holds
        // whatever value the runtime reports.
        Assert.Equal(left.GripTrigger > 0.85f, left.Buttons.HasFlag(Button.GripTrigger));
        Assert.Equal(right.IndexTrigger > 0.85f, right.Buttons.HasFlag(Button.Trigger));
        Assert.True(left.Touches.HasFlag(Touch.LThumb));
        Assert.False(left.Buttons.HasFlag(Button.Menu));
    }

    [Fact]
    public unsafe void HandJointsAreLocatedAtTheController()
    {
        var joints = new HandJointLocationEXT[XR.HandJointCount];
        var located = false;
        Tracking controller = default;
        _xr.Frame(time =>
        {
            // fixed pins the array so the runtime can write joint locations through the pointer
            // during the call. The pointer is valid only inside this block.
            fixed (HandJointLocationEXT* pointer = joints)
            {
                var hand = new HandJointLocationsEXT { Type = StructureType.HandJointLocationsEXT, JointCount = joints.Length, JointLocations = pointer };
                located = Session.TryGetHandPose(0, time, ref hand);
            }
            Session.GetControllerTrackingState(time, 0, out controller);
        });

        Assert.True(located);
        // Joint 1 of hand 0 must lie within 0.1 of controller 0's position in the same frame.
        Assert.True((controller.HeadPose.Pose.Position - joints[1].Pose.Position).Length() < 0.1f);
    }

    [Fact]
    public unsafe void BodyJointsAndTheSkeletonAreRead()
    {
        var joints = new BodyJointLocation[XR.FullBodyJointCount];
        var bones = new BodySkeletonJointFB[XR.FullBodyJointCount];
        var located = false;
        Tracking2 head = default;
        _xr.Frame(time =>
        {
            fixed (BodyJointLocation* pointer = joints)
            fixed (BodySkeletonJointFB* bonePointer = bones)
            {
                // Starting from Default, only the counts and the pinned pointers are filled in
                // before the call.
                var body = BodyJointLocationsFB.Default;
                body.JointCount = joints.Length;
                body.JointLocations = pointer;
                var skeleton = BodySkeletonFB.Default;
                skeleton.JointCount = bones.Length;
                skeleton.Joints = bonePointer;
                located = Session.TryGetBodyInfo(time, ref body, ref skeleton);
            }
            head = Session.GetPredictedTracking(time);
        });

        Assert.True(located);
        // Joint 7 must sit exactly at the head position from the same frame, and the parent of
        // bone 83 must be 82.
        Assert.Equal(head.HeadPose.Pose.Position, joints[7].Pose.Position);
        Assert.Equal(82, bones[83].ParentJoint);
    }

    [Fact]
    public unsafe void FaceWeightsAndEyeGazesAreReadForTheFrame()
    {
        var weights = new float[XR.FaceExpression2Count];
        var confidences = new float[XR.FaceConfidenceCount];
        // Every weight starts at 9, so any entry the runtime leaves unwritten is caught by the
        // DoesNotContain check.
        Array.Fill(weights, 9f);
        var gazes = EyeGazes.Default;
        bool valid = false, tracked = false;
        _xr.Frame(time =>
        {
            fixed (float* weightPointer = weights)
            fixed (float* confidencePointer = confidences)
            {
                var face = new FaceExpressionWeights2 { Type = StructureType.FaceExpressionWeights2FB, WeightCount = weights.Length, Weights = weightPointer, ConfidenceCount = confidences.Length, Confidences = confidencePointer };
                valid = Session.TryGetFaceExpressions(time, ref face);
            }
            tracked = Session.TryGetEyeGazes(time, ref gazes);
        });

        Assert.True(valid);
        Assert.DoesNotContain(9f, weights);
        Assert.Equal(1f, confidences[0]);
        Assert.True(tracked && gazes.LeftGaze.IsValid && gazes.RightGaze.IsValid);
        // The two gaze origins lie 0.032 either side of zero on X and mirror each other.
        Assert.Equal(-0.032f, gazes.LeftGaze.GazePose.Position.X, 3);
        Assert.Equal(0.032f, gazes.RightGaze.GazePose.Position.X, 3);
    }

    [Fact]
    public unsafe void PassthroughLayerIsCreatedSubmittedAndRemoved()
    {
        // Enabling projected passthrough gives PassthroughProjectionLayer a live handle to put
        // into the layer.
        Session.IsPassthroughProjectedEnabled = true;
        var layer = new CompositionLayerPassthroughFB { Type = StructureType.CompositionLayerPassthroughFB, LayerHandle = Session.PassthroughProjectionLayer };
        Session.WaitFrame(out var time);
        Session.BeginFrame();
        // The layer array is on the stack and holds one pointer to the passthrough layer cast to
        // its base header, since EndFrame takes a list of header pointers.
        var layers = stackalloc CompositionLayerBaseHeader*[1];
        layers[0] = (CompositionLayerBaseHeader*)&layer;
        Session.EndFrame(time, layers, 1);
        Session.IsPassthroughProjectedEnabled = false;

        // The local layer copy keeps the handle it had while passthrough was on, while the
        // session's property is back to zero after it was switched off.
        Assert.NotEqual(IntPtr.Zero, layer.LayerHandle);
        Assert.Equal(IntPtr.Zero, Session.PassthroughProjectionLayer);
    }

    [Fact]
    public void AnchorsAreCreatedLocatedStoredAndFoundBySceneQueries()
    {
        var created = Guid.Empty;
        var retrieved = new List<Guid>();
        // The handlers record the uuid from each event. They are removed in finally so later tests
        // on the shared session do not add to these lists.
        EventHandler onCreated = (sender, e) => created = ((SpatialEntityEventArgs)e).Uuid;
        EventHandler onRetrieved = (sender, e) => retrieved.Add(((SpatialEntityEventArgs)e).Uuid);
        Session.SpatialAnchorCreated += onCreated;
        Session.SpatialAnchorRetrieved += onRetrieved;
        try
        {
            var pose = new Pose { Orientation = Quaternion.Identity, Position = new Vector3(0.5f, 0, -1) };
            Session.CreateAnchor(ref pose);
            // Creation completes through an event, so created holds the new uuid only after
            // PollEvents has delivered it.
            XR.PollEvents();
            Assert.True(Session.TryLocateAnchor(created, 1, out var located, out _));
            Assert.Equal(pose.Position, located.Position);

            // Persisting the anchor makes it match the Storable query, so that query returns it.
            Session.SetAnchorPersistence(created, true);
            XR.PollEvents();
            Session.RetrieveAnchor(SpaceComponentType.Storable);
            XR.PollEvents();
            Assert.Contains(created, retrieved);

            retrieved.Clear();
            // The Bounded3D query returns exactly one anchor the runtime already holds, which has
            // a bounding box. The anchor created here has none.
            Session.RetrieveAnchor(SpaceComponentType.Bounded3D);
            XR.PollEvents();
            var table = Assert.Single(retrieved);
            Assert.True(Session.TryGetAnchorBoundingBox(table, out var box));
            Assert.Equal(new Vector3(1.2f, 0.75f, 0.8f), box);
            Assert.False(Session.TryGetAnchorBoundingBox(created, out _));
            // The session's private _spaces list is read through reflection to get the native
            // space of that anchor, which TryGetSpaceLabels needs.
            var anchors = (List<SpatialAnchor>)typeof(Session).GetField("_spaces", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Session);
            Assert.True(Session.TryGetSpaceLabels(anchors.Single(a => a.Uuid == table).Space, out var labels));
            Assert.Equal(new[] { "TABLE" }, labels);

            // An anchor that is not stored is destroyed and forgotten at once, even when the next
            // anchor takes over its handle.
            Session.CreateAnchor(ref pose);
            XR.PollEvents();
            // removed holds the uuid of the second anchor, since the last creation event set
            // created to it.
            var removed = created;
            Assert.Equal(IntPtr.Zero, Session.RemoveSpatialAnchor(removed));
            Session.CreateAnchor(ref pose);
            XR.PollEvents();
            // The removed uuid can no longer be located, and the request handle it reports is
            // zero.
            Assert.False(Session.TryLocateAnchor(removed, 1, out _, out var request));
            Assert.Equal(IntPtr.Zero, request);
        }
        finally
        {
            Session.SpatialAnchorCreated -= onCreated;
            Session.SpatialAnchorRetrieved -= onRetrieved;
        }
    }

    [Fact]
    public void TheRequestedRefreshRateSetsTheFramePeriodAndMetricsAreReadEachFrame()
    {
        // The runtime offers three rates. 120 is requested, and 72 is requested again in finally.
        Assert.Equal(new[] { 72f, 90f, 120f }, Session.DisplayRefreshRates);
        Session.RequestDisplayRefreshRate(120);
        try
        {
            var times = new List<long>();
            for (var i = 0; i < 6; i++)
                _xr.Frame(times.Add);
            // Differences between adjacent predicted times give the frame periods in nanoseconds.
            // The shortest must lie between 8 and 12 ms, around the 8.33 ms of 120 Hz, so one
            // slower frame cannot fail the check.
            var shortest = times.Zip(times.Skip(1), (a, b) => b - a).Min();
            Assert.InRange(shortest, 8_000_000, 12_000_000);
        }
        finally
        {
            Session.RequestDisplayRefreshRate(72);
        }

        Assert.Equal(0.012f, Session.MotionToPhotonLatency, 4);
    }

    [Fact]
    public void ExampleRunsWithExtensionsLeftOutAndTakesTheirBranches()
    {
        // The example dll in the output folder is started through dotnet with the argument 2.
        // Output is redirected so the test can search it.
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Xenko.OpenXR.Example.dll")}\" 2") { RedirectStandardOutput = true };
        start.Environment["XR_RUNTIME_JSON"] = OpenXRSession.RuntimeManifest;
        // With two extensions disabled by name, the output must show passthrough unavailable while
        // face data is still valid.
        start.Environment["CYVEREL_XR_DISABLED_EXTENSIONS"] = "XR_FB_passthrough,XR_FB_face_tracking2";
        using var example = Process.Start(start);
        // Reading all output before WaitForExit keeps the child process from blocking on a full
        // output pipe.
        var output = example.StandardOutput.ReadToEnd();
        example.WaitForExit();

        Assert.Equal(0, example.ExitCode);
        Assert.Contains("Session: Focused, running True", output);
        Assert.Contains("Passthrough layer: unavailable, keyboard unavailable", output);
        Assert.Contains("face: valid True", output);
        Assert.Contains("Frame 1: head", output);
        Assert.Contains("Anchor found", output);
    }

    [Fact]
    public void ProjectionMathsFollowTheFieldOfView()
    {
        var fovPort = new FovPort { UpTan = 1, DownTan = 1, LeftTan = 1, RightTan = 1 };
        // A far plane of 0 gives an infinite projection. With all tangents 1, near 0.1 and far
        // 100: M11 = 2/(1+1) = 1, M33 = -(100.1/99.9) ≈ -1.002 and M43 = -2·100·0.1/99.9 ≈
        // -0.2002. The infinite form gives -1 and -2·0.1 = -0.2. With left 0.9 and right 1, M31 =
        // 0.1/1.9 ≈ 0.0526. As angles, a tangent of 1 gives -atan(1) = -π/4 on the left.
        var finite = XR.CreateProjection(fovPort, 0.1f, 100f);
        var infinite = XR.CreateProjection(fovPort, 0.1f, 0f);
        var asymmetric = XR.CreateProjection(new FovPort { UpTan = 1, DownTan = 1, LeftTan = 0.9f, RightTan = 1 }, 0.1f, 0f);

        Assert.Equal(1f, finite.M11, 4);
        Assert.Equal(-1.002f, finite.M33, 3);
        Assert.Equal(-0.2002f, finite.M43, 4);
        Assert.Equal(-1f, infinite.M33);
        Assert.Equal(-0.2f, infinite.M43, 4);
        Assert.Equal(0.0526f, asymmetric.M31, 4);
        Assert.Equal(-MathF.PI / 4, ((FovF)fovPort).AngleLeft, 5);
        Assert.Equal(1f, XR.CreateProjection((FovF)fovPort, 0.1f, 100f).M22, 4);
    }
}
