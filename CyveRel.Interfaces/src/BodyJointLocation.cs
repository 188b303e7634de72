using Xenko.Core.Mathematics;

namespace CyveRel.Interfaces
{
    /// <summary>
    /// A body joint as the headset's runtime reports it (XrBodyJointLocationFB): the space location
    /// flags, then the pose.
    /// </summary>
    public struct BodyJointLocation
    {
        public ulong LocationFlags;
        public Pose Pose;
    }
}
