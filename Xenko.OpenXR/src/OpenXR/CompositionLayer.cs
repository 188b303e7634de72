/*
 * Composition layer structures for an OpenXR frame submission. Every layer type except the
 * projection view begins with Type, Next and LayerFlags, and each one that describes a separate
 * layer also follows these with Space. A pointer to any such layer can therefore be read through
 * CompositionLayerBaseHeader. Flag enums set blending, supersampling and sharpening, and the FB
 * structs add passthrough, layer settings and space-warp data.
 */
using System;
using Xenko.Core.Mathematics;

namespace Xenko.OpenXR;

/// <summary>
/// Common prefix of the layer structs: a pointer to a quad, cylinder, cube, equirect, projection or
/// passthrough layer can be cast to this type, because their first four fields match in order and
/// type.
/// </summary>
public struct CompositionLayerBaseHeader
{
    public StructureType Type;
    public nint Next;
    public CompositionLayerFlags LayerFlags;
    public nint Space;
}


public struct CompositionLayerCubeKHR
{
    public StructureType Type;
    public nint Next;
    public CompositionLayerFlags LayerFlags;
    public nint Space;
    public EyeVisibility EyeVisibility;
    /// <summary>
    /// A cube layer takes a swapchain handle and array index directly instead of a
    /// SwapChainSubImage.
    /// </summary>
    public nint SwapChain;
    public int ImageArrayIndex;
    public Quaternion Orientation;
}

public struct CompositionLayerCylinderKHR
{
    public StructureType Type;
    public nint Next;
    public CompositionLayerFlags LayerFlags;
    public nint Space;
    public EyeVisibility EyeVisibility;
    public SwapChainSubImage SubImage;
    public Pose Pose;
    public float Radius;
    public float CentralAngle;
    public float AspectRatio;
}

public struct CompositionLayerEquirect2KHR
{
    public StructureType Type;
    public nint Next;
    public CompositionLayerFlags LayerFlags;
    public nint Space;
    public EyeVisibility EyeVisibility;
    public SwapChainSubImage SubImage;
    public Pose Pose;
    public float Radius;
    public float CentralHorizontalAngle;
    public float UpperVerticalAngle;
    public float LowerVerticalAngle;
}

public struct CompositionLayerEquirectKHR
{
    public StructureType Type;
    public nint Next;
    public CompositionLayerFlags LayerFlags;
    public nint Space;
    public EyeVisibility EyeVisibility;
    public SwapChainSubImage SubImage;
    public Pose Pose;
    public float Radius;
    public Vector2 Scale;
    public Vector2 Bias;
}

/// <summary>
/// Backed by ulong so that it is 64 bits wide; changing the underlying type would shift every field
/// after LayerFlags in each layer struct.
/// </summary>
[Flags]
public enum CompositionLayerFlags : ulong
{
    None = 0,
    CorrectChromaticAberration = 0x00000001,
    BlendTextureSourceAlpha = 0x00000002,
    UnpremultipliedAlpha = 0x00000004,

}

public enum CompositionLayerImageLayoutFlagsFB
{
    None = 0,
    VerticalFlip = 0x00000001,
}

public struct CompositionLayerPassthroughFB
{
    public StructureType Type;
    public nint Next;
    public CompositionLayerFlags LayerFlags;
    public nint Space;
    public nint LayerHandle;
}

public struct CompositionLayerProjection
{
    public StructureType Type;
    public nint Next;
    public CompositionLayerFlags LayerFlags;
    public nint Space;
    public int ViewCount;
    /// <summary>
    /// Raw pointer to ViewCount contiguous views; the memory it points at must stay fixed and alive
    /// until the native call that reads the layer returns.
    /// </summary>
    public unsafe CompositionLayerProjectionView* Views;
}

/// <summary>
/// One view of a projection layer; it has no LayerFlags or Space of its own and is reached only
/// through CompositionLayerProjection.Views.
/// </summary>
public struct CompositionLayerProjectionView
{
    public StructureType Type;
    public nint Next;
    public Pose Pose;
    public FovF Fov;
    public SwapChainSubImage SubImage;
}

public struct CompositionLayerQuad
{
    public StructureType Type;
    public nint Next;
    public CompositionLayerFlags LayerFlags;
    public nint Space;
    public EyeVisibility EyeVisibility;
    public SwapChainSubImage SubImage;
    public Pose Pose;
    /// <summary>
    /// Quad size in the units of Space, with the quad placed at Pose.
    /// </summary>
    public Vector2 Size;
}

/// <summary>
/// These settings appear to be chained in through another structure's Next pointer, because the
/// struct has no Space or layer content of its own.
/// </summary>
public struct CompositionLayerSettingsFB
{
    public StructureType Type;
    public nint Next;
    public CompositionLayerSettingsFlagsFB LayerFlags;
}

/// <summary>
/// Backed by long so that it keeps a 64-bit width; the bits combine, for example 0x1 | 0x4 = 0x5
/// asks for normal supersampling plus normal sharpening.
/// </summary>
[Flags]
public enum CompositionLayerSettingsFlagsFB : long
{
    None = 0,
    NormalSupersampling = 0x00000001,
    QualitySupersampling = 0x00000002,
    NormalSharpening = 0x00000004,
    QualitySharpening = 0x00000008,
}

public struct CompositionLayerSpaceWarpInfoFB
{
    public StructureType Type;
    public nint Next;
    public CompositionLayerSpaceWarpInfoFlagsFB LayerFlags;
    /// <summary>
    /// Motion vector and depth images are given as separate sub-images, and MinDepth, MaxDepth,
    /// NearZ and FarZ describe how to read the depth image.
    /// </summary>
    public SwapChainSubImage MotionVectorSubImage;
    public Pose AppSpaceDeltaPose;
    public SwapChainSubImage DepthSubImage;
    public float MinDepth;
    public float MaxDepth;
    public float NearZ;
    public float FarZ;
}

public enum CompositionLayerSpaceWarpInfoFlagsFB : long
{
    None = 0x00000000,

}
