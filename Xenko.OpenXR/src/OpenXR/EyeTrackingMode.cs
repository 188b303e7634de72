/*
 * Which eyes are tracked; Both (3) is numerically Right (1) plus Left (2).
 */
using Xenko.Core.Mathematics;

namespace Xenko.OpenXR;

public enum EyeTrackingMode
{
    NotTracking = 0,
    Right = 1,
    Left = 2,
    Both = 3,
}
