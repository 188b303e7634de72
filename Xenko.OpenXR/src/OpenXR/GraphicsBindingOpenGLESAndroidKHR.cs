/*
 * Binds an OpenGL ES display, config and context to an Android OpenXR session, each stored as a
 * 64-bit handle.
 */
using System;
using Xenko.Core.Mathematics;

namespace Xenko.OpenXR;
public struct GraphicsBindingOpenGLESAndroidKHR
{
    public StructureType Type;
    public nint Next;
    public long Display;
    public long Config;
    public long Context;
}
