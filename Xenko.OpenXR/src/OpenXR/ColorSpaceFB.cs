/*
 * Color space values for the display, with zero meaning unmanaged.
 */
using Xenko.Core.Mathematics;

namespace Xenko.OpenXR;

public enum ColorSpaceFB
{
    Unmanaged = 0,
    Rec2020 = 1,
    Rec709 = 2,
    RiftCV1 = 3,
    RiftS = 4,
    Quest = 5,
    P3 = 6,
    AdobeRGB = 7,
}
