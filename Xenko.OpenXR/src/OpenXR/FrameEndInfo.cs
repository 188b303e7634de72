/*
 * Frame submission data: the display time, the blend mode, and the list of composition layers to
 * show.
 */
using System;
using Xenko.Core.Mathematics;

namespace Xenko.OpenXR;

public struct FrameEndInfo
{
    public StructureType Type;
    public nint Next;
    public long DisplayTime;
    public EnvironmentBlendMode EnvironmentBlendMode;
    public int LayerCount;
    /// <summary>
    /// Array of LayerCount pointers, each pointing at a concrete layer struct seen through its
    /// shared base header; both the array and each layer must stay fixed in memory until the native
    /// call returns.
    /// </summary>
    public unsafe CompositionLayerBaseHeader** Layers;
}

public enum EnvironmentBlendMode
{
    Opaque = 1,
    Additive = 2,
    AlphaBlend = 3,
}
