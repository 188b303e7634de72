using System;
using System.Linq;
using Xenko.Core.Mathematics;

namespace Xenko.OpenXR
{
    /// <summary>
    /// <para>
    /// Rigid body state, including predicted pose and linear/angular velocity/acceleration of a rigid
    /// body and diagnostics.
    /// </para>
    /// </summary>
    public struct RigidBodyPoseF
    {

        /// <summary>
        /// <para>is a pose representing the current position and orientation of the rigid body.</para>
        /// </summary>
        public Pose Pose;

        /// <summary>
        /// <para>is an indicator of rotation about an axis.</para>
        /// </summary>
        public Vector3 AngularVelocity;

        /// <summary>
        /// <para>represents an indicator of displacement over time.</para>
        /// </summary>
        public Vector3 LinearVelocity;

        /// <summary>
        /// <para>represents an indicator of the rate of change of angular velocity over time.</para>
        /// </summary>
        public Vector3 AngularAcceleration;

        /// <summary>
        /// <para>represents an indicator of the rate of change of linear velocity over time.</para>
        /// </summary>
        public Vector3 LinearAcceleration;

        /// <summary>
        /// <para>represents the time in seconds corresponding to when the pose was captured.</para>
        /// </summary>
        public double TimeInSeconds;

        /// <summary>
        /// <para>represents the time (seconds from now) ahead of the current time of when the rigid body pose will predict (0 for the current time).</para>
        /// </summary>
        public double PredictionInSeconds;

        /// <summary>
        /// Time integrate the rigid body state: angular velocity -&gt; rotation, linear velocity -&gt; position
        /// </summary>
        /// <param name="dt"></param>
        public void TimeIntegrate(float dt)
        {
            // Normalizing is skipped inside the helper because Normalize runs right after. That
            // call also removes drift that builds up over repeated multiplies.
            Pose.Orientation *= FastFromRotationVector(AngularVelocity * dt, false);
            Pose.Orientation.Normalize();
            Pose.Position += LinearVelocity * dt;
        }


        /// <summary>
        /// Only the pose, both velocities and the time are overwritten. The accelerations and
        /// PredictionInSeconds keep their earlier values.
        /// </summary>
        public void UpdateFromHandPose(
            in RigidBodyPoseF previous,
            in Pose handPose,
            in Vector3 linearVelocity,
            in Vector3 angularVelocity,
            double absTime)
        {
            // We assume a pose from an OpenXR frame is completely correct and
            // thus can simply directly assign the position and orientation.
            Pose = handPose;

            LinearVelocity = linearVelocity;
            AngularVelocity = angularVelocity;
            TimeInSeconds = absTime;
        }


        /// <summary>
        /// Returns a quaternion from a rotation vector
        /// </summary>
        /// <param name="v"></param>
        /// <param name="normalize"></param>
        /// <returns></returns>
        static Quaternion FastFromRotationVector(in Vector3 v, bool normalize = true)
        {
            float x, w;
            float len_sq = (v).LengthSquared();
            // 0.0076 is the squared length, so this branch covers angles below about 0.087 rad
            // (about 5 degrees). There sin(t/2)/t is close to 0.5 and cos(t/2) is close to 1.
            if (len_sq < 0.0076f)
            {
                // this is reasonably accurate for small angles
                x = 0.5f;
                w = 1.0f;

                if (normalize && len_sq > 0.0f)
                {
                    // s = 1/sqrt(1 + len_sq/4) makes (x*len)^2 + w^2 equal 1. A zero vector
                    // already yields the identity, so it is skipped.
                    float s = 1.0f / (float)Math.Sqrt(len_sq * 0.25 + 1.0);
                    w *= s;
                    x *= s;
                }
            }
            else
            {
                // len_sq is at least 0.0076 here, so len is never zero and the division cannot
                // fail. Example: v = (pi,0,0) gives (1,0,0,0), a half turn about X.
                float len = (float)Math.Sqrt(len_sq);
                x = (float)Math.Sin(len * 0.5) / len;
                w = (float)Math.Cos(len * 0.5);
            }
            return new Quaternion(x * v.X, x * v.Y, x * v.Z, w);
        }
    }

}
