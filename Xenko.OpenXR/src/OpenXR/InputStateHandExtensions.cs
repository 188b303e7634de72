using System;
using Xenko.Core.Mathematics;

namespace Xenko.OpenXR
{
    /// <summary>
    /// Extension methods for <see cref="InputStateHand"/> which perform common input abstractions, such as
    /// updating the squeeze state based on joint positions.
    /// </summary>
    public static class InputStateHandExtensions
    {
        /// <summary>
        /// Updates the given hand state trigger state, and provides a trigger strength value.
        /// </summary>
        public static unsafe void UpdateTriggerState(this ref InputStateHand state, HandJointLocationEXT* jointLocations, out float triggerStrength)
        {
            // Use the inverse of the palm rotation to get the relative rotations of other joints
            Quaternion inverseWristRotation;
            // jointLocations must point to an array indexed by HandJointEXT that covers every
            // joint read here. No bounds are checked.
            Quaternion.Invert(ref jointLocations[(int)HandJointEXT.HandJointPalmExt].Pose.Orientation, out inverseWristRotation);

            // Compute the individual joint rotations
            Quaternion r8;
            Quaternion.Multiply(ref jointLocations[(int)HandJointEXT.HandJointIndexProximalExt].Pose.Orientation, ref inverseWristRotation, out r8);

            Quaternion r9;
            Quaternion.Multiply(ref jointLocations[(int)HandJointEXT.HandJointIndexIntermediateExt].Pose.Orientation, ref inverseWristRotation, out r9);

            Quaternion r10;
            Quaternion.Multiply(ref jointLocations[(int)HandJointEXT.HandJointIndexDistalExt].Pose.Orientation, ref inverseWristRotation, out r10);

            // The total bend of the index finger joints
            var s0 = MeasureJointAngle(in r8) + MeasureJointAngle(in r9) + MeasureJointAngle(in r10);

            // Used to reduce the effect of a finger pinch.
            var s1 = 0.4f;
            // Each MeasureJointAngle term is at most 1 for a unit quaternion, so s0 is at most 3.
            // The strength reaches 1 once s0 is 2.5 or more, about 0.83 per joint.
            var s2 = s0 * s1;

            // Make sure it's in 0 ~ 1 range
            triggerStrength = MathUtil.Clamp(s2, 0, 1);

            // This flag is only ever set here, never cleared.
            if (MathUtil.IsOne(triggerStrength))
                state.Status |= InputStateHandStatus.TriggerPressing;
        }

        /// <summary>
        /// Updates the given hand state squeeze state, and provides a grip strength value.
        /// </summary>
        public static unsafe void UpdateGripState(this ref InputStateHand state, HandJointLocationEXT* jointLocations, out float gripStrength)
        {
            // Use the inverse of the palm rotation to get the relative rotations of other joints
            Quaternion inverseWristRotation;
            Quaternion.Invert(ref jointLocations[(int)HandJointEXT.HandJointPalmExt].Pose.Orientation, out inverseWristRotation);

            // Compute the individual joint rotations
            Quaternion r12;
            Quaternion.Multiply(ref jointLocations[(int)HandJointEXT.HandJointMiddleProximalExt].Pose.Orientation, ref inverseWristRotation, out r12);

            Quaternion r13;
            Quaternion.Multiply(ref jointLocations[(int)HandJointEXT.HandJointMiddleIntermediateExt].Pose.Orientation, ref inverseWristRotation, out r13);

            Quaternion r14;
            Quaternion.Multiply(ref jointLocations[(int)HandJointEXT.HandJointMiddleDistalExt].Pose.Orientation, ref inverseWristRotation, out r14);

            Quaternion r17;
            Quaternion.Multiply(ref jointLocations[(int)HandJointEXT.HandJointRingProximalExt].Pose.Orientation, ref inverseWristRotation, out r17);

            Quaternion r18;
            Quaternion.Multiply(ref jointLocations[(int)HandJointEXT.HandJointRingIntermediateExt].Pose.Orientation, ref inverseWristRotation, out r18);

            Quaternion r19;
            Quaternion.Multiply(ref jointLocations[(int)HandJointEXT.HandJointRingDistalExt].Pose.Orientation, ref inverseWristRotation, out r19);

            Quaternion r22;
            Quaternion.Multiply(ref jointLocations[(int)HandJointEXT.HandJointLittleProximalExt].Pose.Orientation, ref inverseWristRotation, out r22);

            Quaternion r23;
            Quaternion.Multiply(ref jointLocations[(int)HandJointEXT.HandJointLittleIntermediateExt].Pose.Orientation, ref inverseWristRotation, out r23);

            Quaternion r24;
            Quaternion.Multiply(ref jointLocations[(int)HandJointEXT.HandJointLittleDistalExt].Pose.Orientation, ref inverseWristRotation, out r24);

            // The total bend of each of the finger joints we are interested in
            var s0 = MeasureJointAngle(in r12) + MeasureJointAngle(in r13) + MeasureJointAngle(in r14);
            // The bend sum is mapped linearly so that 2.25 gives 0 and 2.5 gives 1, making each
            // finger's ramp very narrow. Example: 2.4 gives (0.96 - 0.9) * 10 = 0.6.
            var s1 = (s0 * 0.4f - 0.9f) * 10.0f; // Used to reduce the effect of a finger pinch.

            var s2 = MeasureJointAngle(in r17) + MeasureJointAngle(in r18) + MeasureJointAngle(in r19);
            var s3 = (s2 * 0.4f - 0.9f) * 10.0f; // Used to reduce the effect of a finger pinch.

            var s4 = MeasureJointAngle(in r22) + MeasureJointAngle(in r23) + MeasureJointAngle(in r24);
            var s5 = (s4 * 0.4f - 0.9f) * 10.0f; // Used to reduce the effect of a finger pinch.

            // Make sure it's in 0 ~ 1 range
            gripStrength = (MathUtil.Clamp(s1, 0, 1) + MathUtil.Clamp(s3, 0, 1) + MathUtil.Clamp(s5, 0, 1)) / 3.0f;

            // The value is the mean of three clamped values, so GripPressing is set only when the
            // middle, ring and little fingers are all fully bent.
            if (MathUtil.IsOne(gripStrength))
                state.Status |= InputStateHandStatus.GripPressing;
        }

        /// <summary>
        /// Updates the given hand state thumb state.
        /// </summary>
        public static unsafe void UpdateThumbState(this ref InputStateHand state, HandJointLocationEXT* jointLocations)
        {
            // Measure thumb pinch
            if (MeasureJointAngle(in jointLocations[(int)HandJointEXT.HandJointThumbDistalExt].Pose.Orientation) > 0.3f)
            {
                // Pinching is tested first and excludes resting. Unlike the finger methods, these
                // orientations are not made relative to the palm.
                state.Status |= InputStateHandStatus.ThumbPinching;
            }
            else if (MeasureJointAngle(in jointLocations[(int)HandJointEXT.HandJointThumbProximalExt].Pose.Orientation) > 0.3f)
            {
                state.Status |= InputStateHandStatus.ThumbResting;
            }
        }

        static float MeasureJointAngle(in Quaternion fingerJoint)
        {
            // For a rotation about X by angle t, |X| is sin(t/2). Rotation about the other axes is
            // not counted.
            return Math.Abs(fingerJoint.X);
        }
    }
}
