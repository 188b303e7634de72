using System;
using NLog;
using CyveRel.Core;
using CyveRel.Interfaces;

namespace CyveRel.Streamer;

/// <summary>
/// Raised per encoded frame; data points to native memory that the handler should copy before
/// returning.
/// </summary>
public delegate void FrameEncodedEventHandler(long timestampUs, int frameIndex, IntPtr data, int dataSize);

public struct x264_sei_t {
    public Int32 num_payloads;
    public IntPtr payloads;
    public IntPtr sei_free;
}

public struct x264_image_properties_t {
    public IntPtr quant_offsets;
    public IntPtr quant_offsets_free;
    public IntPtr mb_info;
    public IntPtr mb_info_free;
    public Double f_ssim;
    public Double f_psnr_avg;
    /// <summary>
    /// One PSNR value per plane; fixed buffers require an unsafe context to read.
    /// </summary>
    public unsafe fixed Double f_psnr[3];
    public Double f_crf_avg;
}

/// <summary>
/// Layout must match the native image struct field for field, since it is embedded by value in the
/// picture struct.
/// </summary>
public struct x264_image_t {
    public Int32 i_csp;
    public Int32 i_plane;
    /// <summary>
    /// Stride per plane, up to four planes, matching plane1 to plane4.
    /// </summary>
    public unsafe fixed Int32 i_stride[4];
    public IntPtr plane1;
    public IntPtr plane2;
    public IntPtr plane3;
    public IntPtr plane4;
}

public struct x264_hrd_t {
    public Double cpb_initial_arrival_time;
    public Double cpb_final_arrival_time;
    public Double cpb_removal_time;
    public Double dpb_output_time;
}

public struct x264_sei_payload_t {
    public Int32 payload_size;
    public Int32 payload_type;
    public IntPtr payload;
}

/// <summary>
/// Field order and types mirror the native picture struct; reordering breaks marshaling.
/// </summary>
public struct x264_picture_t {
    public Int32 i_type;
    public Int32 i_qpplus1;
    public Int32 i_pic_struct;
    public Int32 b_keyframe;
    public Int64 i_pts;
    public Int64 i_dts;
    public IntPtr param;
    public x264_image_t img;
    public x264_image_properties_t prop;
    public x264_hrd_t hrd_timing;
    public x264_sei_t extra_sei;
    public IntPtr opaque;
}

/// <summary>
/// Payload points into encoder-owned memory and is valid only until the next encode call.
/// </summary>
public struct x264_nal_t {
    public Int32 i_ref_idc;
    public Int32 i_type;

    public Int32 b_long_startcode;

    public Int32 i_first_mb; // If this NAL is a slice, the index of the first MB in the slice.
    public Int32 i_last_mb; // If this NAL is a slice, the index of the last MB in the slice.
    public Int32 i_payload; // Size in bytes of the data form this NAL
    public IntPtr p_payload; // Bytes of the data for this NAL

    public Int32 i_padding;
}

/// <summary>
/// Numeric values may be persisted or sent over the wire, so existing numbers should not change.
/// </summary>
public enum MacCodec {
    Automatic = 0,
    [EnumDisplayName("Apple H.264")] AppleH264 = 1,
    [EnumDisplayName("Apple HEVC")] AppleHEVC = 2,
    [EnumDisplayName("Apple HEVC 10-bit")] AppleHEVC10bit = 3,
    [EnumDisplayName("x264 (Software)")] x264 = 4
}
