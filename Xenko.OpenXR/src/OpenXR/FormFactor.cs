/*
 * Kind of display device the system is asked for, numbered from one.
 */
using Xenko.Core.Mathematics;

namespace Xenko.OpenXR;
public enum FormFactor
{
    HeadMountedDisplay = 1,
    HandHeldDisplay = 2
}
