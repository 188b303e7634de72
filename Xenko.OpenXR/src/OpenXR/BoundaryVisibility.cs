using Xenko.Core.Mathematics;

namespace Xenko.OpenXR;

/// <summary>
/// Values start at 1, so a zeroed field matches neither member. A Suppressed request may still be
/// overridden by the runtime.
/// </summary>
public enum BoundaryVisibility
{
    /// <summary>
    /// Default visibility setting, boundary will be turned on when user is close to the boundary
    /// </summary>
    NotSuppressed = 1,
    /// <summary>
    /// App can request no boundary be shown. The request will be honored only when the condition below are met
    /// 1) it is foreground application
    /// 2) it is submitting depth submission
    /// 3) the runtime deems the situation is safe from tracking point of view
    /// </summary>
    Suppressed = 2,
}
