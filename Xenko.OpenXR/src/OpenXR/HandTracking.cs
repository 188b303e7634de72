using Xenko.Core.Mathematics;

namespace Xenko.OpenXR;

/// <summary>
/// Starts at 1, so a zeroed value names no hand.
/// </summary>
public enum Hand
{
    Left = 1,
    Right = 2,
}

/// <summary>
/// The capsule runs from Point0 to Point1 with the given Radius and belongs to Joint.
/// </summary>
public struct HandCapsule
{
    public Vector3 Point0;
    public Vector3 Point1;
    public float Radius;
    public HandJoint Joint;
}

/// <summary>
/// Constants for FB Hand Tracking
/// </summary>
public static class HandConstants
{
		/// <summary>
		/// Maximum number of vertices in a hand tracking mesh per hand.
		/// </summary>
    public const int MaxVertices = 3000;

		/// <summary>
		/// Maximum number of indices in a hand tracking mesh per hand.
		/// </summary>
    public const int MaxIndices = 18000;

    /// <summary>
    /// One thumb and four fingers.
    /// </summary>
    public const int MaxFingers = 5;

    /// <summary>
    /// Maximum number of collision capsules
    /// </summary>
    public const int MaxCapsules = 19;
}

/// <summary>
/// Check LocationFlags before using Pose, since the runtime marks which parts are valid.
/// </summary>
public struct HandJointLocationEXT
{
    public SpaceLocationFlags LocationFlags;
    public Pose Pose;
    public float Radius;
}
