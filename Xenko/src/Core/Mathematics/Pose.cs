using System.Runtime.InteropServices;

namespace Xenko.Core.Mathematics
{
    /// <summary>
    /// A rigid transform laid out as OpenXR's XrPosef: orientation, then position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Pose
    {
        public Quaternion Orientation;
        public Vector3 Position;

        public static readonly Pose Identity = new Pose { Orientation = Quaternion.Identity };

        /// <summary>
        /// Places a pose given in the space of parent into parent's space: the local rotation is
        /// applied first, then the parent's, and the local position is rotated and offset by the
        /// parent.
        /// </summary>
        public static void Multiply(ref Pose local, ref Pose parent, out Pose result)
        {
            var position = Vector3.Transform(local.Position, parent.Orientation) + parent.Position;
            result.Orientation = local.Orientation * parent.Orientation;
            result.Position = position;
        }

        /// <summary>
        /// The view matrix of a camera at this pose: the inverse of its world transform, the
        /// position moved back to the origin, then the rotation undone.
        /// </summary>
        public readonly void GetViewMatrix(out Matrix viewMatrix)
        {
            viewMatrix = Matrix.Translation(-Position) * Matrix.RotationQuaternion(Quaternion.Invert(Orientation));
        }
    }
}
