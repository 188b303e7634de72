using System;
using System.Linq;
using CyveRel.Interfaces;
using Xenko.Core.Mathematics;

namespace Xenko.OpenXR.Example;

/// <summary>
/// The OpenXR library's caller in short, as the headset app drives it: sets XR up, polls events until
/// the session runs, runs a few frames (tracking, controllers, hands, body, eyes, face, passthrough,
/// an anchor, refresh rate and performance levels) and prints what came back.
/// Usage: Xenko.OpenXR.Example [frames]
/// </summary>
public static class Program
{
    public static unsafe int Main(string[] args)
    {
        var frameCount = args.Length > 0 ? int.Parse(args[0]) : 5;
        using var session = XR.Initialize("Xenko.OpenXR.Example", 0, 0, 0);
        Console.WriteLine($"System: {XR.Model} ({XR.Platform})");
        // The session's discovery of stored anchors reports through the first event polls.
        session.SpatialAnchorRetrieved += (sender, e) => Console.WriteLine($"Anchor found: {((SpatialEntityEventArgs)e).Uuid}");

        for (var i = 0; i < 100 && session.State != SessionState.Focused; i++)
            XR.PollEvents();
        Console.WriteLine($"Session: {session.State}, running {session.IsRunning}");
        if (!session.IsRunning)
            return 1;

        Console.WriteLine($"Refresh rates: {string.Join(", ", session.DisplayRefreshRates)}");
        session.RequestDisplayRefreshRate(session.DisplayRefreshRates.Max());
        session.SetPerformanceLevels(2, 3);
        session.IsPassthroughProjectedEnabled = true;
        session.IsPassthroughKeyboardEnabled = true;
        Console.WriteLine($"Passthrough layer: {(session.PassthroughProjectionLayer != IntPtr.Zero ? "on" : "unavailable")}, keyboard {(session.PassthroughKeyboardLayer != IntPtr.Zero ? "on" : "unavailable")}");

        var anchorUuid = Guid.Empty;
        session.SpatialAnchorCreated += (sender, e) => anchorUuid = ((SpatialEntityEventArgs)e).Uuid;
        var anchorPose = new Pose { Orientation = Quaternion.Identity, Position = new Vector3(0, 0, -1) };
        session.CreateAnchor(ref anchorPose);

        var handJoints = new HandJointLocationEXT[XR.HandJointCount];
        var bodyJoints = new BodyJointLocation[XR.FullBodyJointCount];
        var skeletonJoints = new BodySkeletonJointFB[XR.FullBodyJointCount];
        var faceWeights = new float[XR.FaceExpression2Count];
        var faceConfidences = new float[XR.FaceConfidenceCount];
        var bodyJointCount = XR.IsExtensionSupported(Extension.XR_META_body_tracking_full_body) ? XR.FullBodyJointCount : XR.BodyJointCount;

        for (var frame = 0; frame < frameCount; frame++)
        {
            session.WaitFrame(out var time);
            session.BeginFrame();

            var tracking = session.GetPredictedTracking(time);
            Console.WriteLine($"Frame {frame}: head {tracking.HeadPose.Pose.Position}, IPD {tracking.PoseRight.Position.X - tracking.PoseLeft.Position.X:0.000}");

            session.SyncActions();
            for (var index = 0; index < 2; index++)
            {
                session.GetControllerTrackingState(time, index, out var controller);
                session.GetControllerInputState(index, out var input);
                Console.WriteLine($"  controller {index}: active {session.IsControllerActive(index)}, at {controller.HeadPose.Pose.Position}, buttons {input.Buttons}, trigger {input.IndexTrigger:0.00}, stick {input.Joystick}");
            }
            if (frame == 0)
                session.ApplyHapticFeedback(0, 20_000_000, 160, 0.5f);

            fixed (HandJointLocationEXT* joints = handJoints)
            {
                var hand = new HandJointLocationsEXT { Type = StructureType.HandJointLocationsEXT, JointCount = handJoints.Length, JointLocations = joints };
                if (session.TryGetHandPose(1, time, ref hand))
                    Console.WriteLine($"  right hand wrist at {handJoints[1].Pose.Position}");
            }

            fixed (BodyJointLocation* joints = bodyJoints)
            fixed (BodySkeletonJointFB* bones = skeletonJoints)
            {
                var body = BodyJointLocationsFB.Default;
                body.JointCount = bodyJointCount;
                body.JointLocations = joints;
                var skeleton = BodySkeletonFB.Default;
                skeleton.JointCount = bodyJointCount;
                skeleton.Joints = bones;
                if (session.TryGetBodyInfo(time, ref body, ref skeleton))
                    Console.WriteLine($"  body: {body.JointCount} joints, head joint at {bodyJoints[7].Pose.Position}");
            }

            var gazes = EyeGazes.Default;
            if (session.TryGetEyeGazes(time, ref gazes))
                Console.WriteLine($"  gaze: left valid {gazes.LeftGaze.IsValid}, orientation {gazes.LeftGaze.GazePose.Orientation}");

            fixed (float* weights = faceWeights)
            fixed (float* confidences = faceConfidences)
            {
                var face = new FaceExpressionWeights2 { Type = StructureType.FaceExpressionWeights2FB, WeightCount = faceWeights.Length, Weights = weights, ConfidenceCount = faceConfidences.Length, Confidences = confidences };
                var faceV1 = new FaceExpressionWeights { Type = StructureType.FaceExpressionWeightsFB, WeightCount = XR.FaceExpressionCount, Weights = weights, ConfidenceCount = faceConfidences.Length, Confidences = confidences };
                var faceValid = XR.IsExtensionSupported(Extension.XR_FB_face_tracking2) ? session.TryGetFaceExpressions(time, ref face) : session.TryGetFaceExpressions(time, ref faceV1);
                Console.WriteLine($"  face: valid {faceValid}, first weight {faceWeights[0]}");
            }

            if (anchorUuid != Guid.Empty && session.TryLocateAnchor(anchorUuid, time, out var anchorAt, out _))
                Console.WriteLine($"  anchor {anchorUuid} at {anchorAt.Position}");
            Console.WriteLine($"  CPU {session.CPUUtilization:0.00}, GPU {session.GPUUtilization:0.00}");

            var layer = new CompositionLayerPassthroughFB { Type = StructureType.CompositionLayerPassthroughFB, LayerHandle = session.PassthroughProjectionLayer };
            var layers = stackalloc CompositionLayerBaseHeader*[1];
            layers[0] = (CompositionLayerBaseHeader*)&layer;
            session.EndFrame(time, layers, layer.LayerHandle != IntPtr.Zero ? 1 : 0);

            XR.PollEvents();
        }
        return 0;
    }
}
