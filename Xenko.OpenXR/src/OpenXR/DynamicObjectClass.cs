/*
 * Object classes a dynamic object tracker can be asked to follow.
 */
using Xenko.Core.Mathematics;
namespace Xenko.OpenXR;

public enum DynamicObjectClass
{
    Keyboard = 1000587000,
}
