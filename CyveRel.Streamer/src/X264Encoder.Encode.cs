using System.Runtime.InteropServices;
using CoreMedia;
using CoreVideo;

namespace CyveRel.Streamer;

/// <summary>
/// x264's parameters for build 164 (x264_encoder_open_164): 1024 bytes, of which only the fields the
/// encoder sets are named, at their offsets in that build.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 1024)]
public struct x264_param_t
{
    [FieldOffset(28)] public int i_width;
    [FieldOffset(32)] public int i_height;
    [FieldOffset(36)] public int i_csp;
    [FieldOffset(100)] public int i_keyint_max;
    [FieldOffset(528)] public int i_log_level;
    [FieldOffset(656)] public x264_param_rc_t rc;
    [FieldOffset(900)] public int b_repeat_headers;
    [FieldOffset(904)] public int b_annexb;
}

/// <summary>
/// The rate-control part of x264_param_t (144 bytes in build 164).
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 144)]
public struct x264_param_rc_t
{
    [FieldOffset(0)] public int i_rc_method;
    [FieldOffset(20)] public int i_bitrate;
    [FieldOffset(36)] public int i_vbv_max_bitrate;
    [FieldOffset(40)] public int i_vbv_buffer_size;
}

public partial class X264Encoder
{
    /// <summary>
    /// Encodes one NV12 picture; the NAL units of a frame lie one after the other in x264's output,
    /// so they go out as one Annex B buffer.
    /// </summary>
    public override unsafe void Encode(long timestampUs, int frameIndex, CMSampleBuffer sampleBuffer)
    {
        using (sampleBuffer)
        {
            if (_disposed || _ptr == 0)
            {
                return;
            }

            using var imageBuffer = sampleBuffer.GetImageBuffer();
            if (imageBuffer is not CVPixelBuffer pixelBuffer)
            {
                return;
            }

            // Key frames come only when asked for (ForceKeyFrame), as with the Apple encoders.
            if (_param.i_keyint_max != X264_KEYINT_MAX_INFINITE)
            {
                _param.i_keyint_max = X264_KEYINT_MAX_INFINITE;
                x264_encoder_reconfig(_ptr, ref _param);
            }

            pixelBuffer.Lock(CVPixelBufferLock.ReadOnly);
            try
            {
                ref x264_image_t img = ref _pic.img;
                img.plane1 = pixelBuffer.GetBaseAddress(0);
                img.plane2 = pixelBuffer.GetBaseAddress(1);
                img.i_stride[0] = (int)pixelBuffer.GetBytesPerRowOfPlane(0);
                img.i_stride[1] = (int)pixelBuffer.GetBytesPerRowOfPlane(1);
                _pic.i_pts = timestampUs;
                _pic.i_type = ShouldUseKeyFrame() ? X264_TYPE_IDR : X264_TYPE_AUTO;

                var size = x264_encoder_encode(_ptr, out var nals, out var nalCount, ref _pic, out _);
                if (size > 0 && nalCount > 0 && !_disposed)
                {
                    OnFrameEncoded(timestampUs, frameIndex, nals[0].p_payload, size);
                }
            }
            finally
            {
                pixelBuffer.Unlock(CVPixelBufferLock.ReadOnly);
            }
        }
    }
}
