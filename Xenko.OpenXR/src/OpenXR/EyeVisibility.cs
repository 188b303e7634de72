/*
 * Which eye a layer is shown to; Both is zero, so a zero-initialized layer struct is shown to both
 * eyes.
 */
using Xenko.Core.Mathematics;

namespace Xenko.OpenXR;

public enum EyeVisibility
{
    Both = 0,
    Left = 1,
    Right = 2,
}
