/*
 * Stand-in for VideoToolbox's H.264 encoder: the MacOS stand-in's VTCompressionSession hands NV12
 * frames here and gets length-prefixed (AVCC) NAL units back, with the SPS and PPS kept as the
 * format description's parameter sets, as a Mac's encoder gives them. The work is Debian's libx264.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <x264.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct
{
    x264_t *encoder;
    x264_param_t param;
    unsigned char sets[2][256];
    int setLengths[2];
} Session;

EXPORT void *cyverel_vt_create(int width, int height, int fps)
{
    Session *s = calloc(1, sizeof(Session));
    if (x264_param_default_preset(&s->param, "ultrafast", "zerolatency") < 0)
        goto fail;
    s->param.i_width = width;
    s->param.i_height = height;
    s->param.i_csp = X264_CSP_NV12;
    s->param.i_fps_num = fps > 0 ? fps : 60;
    s->param.i_fps_den = 1;
    s->param.i_keyint_max = X264_KEYINT_MAX_INFINITE;
    s->param.b_annexb = 0;
    s->param.b_repeat_headers = 0;
    s->param.i_log_level = X264_LOG_NONE;
    s->param.rc.i_rc_method = X264_RC_ABR;
    s->param.rc.i_bitrate = 10000;
    if (x264_param_apply_profile(&s->param, "high") < 0 || !(s->encoder = x264_encoder_open(&s->param)))
        goto fail;
    x264_nal_t *nals;
    int count;
    if (x264_encoder_headers(s->encoder, &nals, &count) < 0)
        goto fail;
    for (int i = 0; i < count; i++)
    {
        int set = nals[i].i_type == NAL_SPS ? 0 : nals[i].i_type == NAL_PPS ? 1 : -1;
        if (set >= 0 && nals[i].i_payload - 4 <= 256)
        {
            s->setLengths[set] = nals[i].i_payload - 4;
            memcpy(s->sets[set], nals[i].p_payload + 4, s->setLengths[set]);
        }
    }
    return s;
fail:
    if (s->encoder)
        x264_encoder_close(s->encoder);
    free(s);
    return NULL;
}

/* Average bitrate in bits per second, and the most bytes a second may carry (0: no cap). */
EXPORT int cyverel_vt_set_bitrate(Session *s, int bitsPerSecond, int bytesPerSecond)
{
    s->param.rc.i_bitrate = bitsPerSecond / 1000 > 0 ? bitsPerSecond / 1000 : 1;
    s->param.rc.i_vbv_max_bitrate = bytesPerSecond > 0 ? bytesPerSecond * 8 / 1000 : 0;
    s->param.rc.i_vbv_buffer_size = s->param.rc.i_vbv_max_bitrate;
    return x264_encoder_reconfig(s->encoder, &s->param);
}

EXPORT int cyverel_vt_parameter_set(Session *s, int index, unsigned char *output, int capacity)
{
    if (index < 0 || index > 1)
        return -1;
    if (output && capacity >= s->setLengths[index])
        memcpy(output, s->sets[index], s->setLengths[index]);
    return s->setLengths[index];
}

/* Returns the bytes written to output (0 while the encoder holds the frame, -1 on an error). */
EXPORT int cyverel_vt_encode(Session *s, unsigned char *luma, int lumaStride, unsigned char *chroma, int chromaStride, int64_t pts, int forceKeyFrame,
                             unsigned char *output, int capacity, int *isKeyFrame)
{
    x264_picture_t in, out;
    x264_picture_init(&in);
    in.img.i_csp = X264_CSP_NV12;
    in.img.i_plane = 2;
    in.img.plane[0] = luma;
    in.img.i_stride[0] = lumaStride;
    in.img.plane[1] = chroma;
    in.img.i_stride[1] = chromaStride;
    in.i_pts = pts;
    in.i_type = forceKeyFrame ? X264_TYPE_IDR : X264_TYPE_AUTO;
    x264_nal_t *nals;
    int count;
    int size = x264_encoder_encode(s->encoder, &nals, &count, &in, &out);
    if (size <= 0)
        return size;
    if (size > capacity)
        return -1;
    int written = 0;
    for (int i = 0; i < count; i++)
    {
        if (nals[i].i_type == NAL_SPS || nals[i].i_type == NAL_PPS)
            continue;
        memcpy(output + written, nals[i].p_payload, nals[i].i_payload);
        written += nals[i].i_payload;
    }
    *isKeyFrame = out.b_keyframe;
    return written;
}

EXPORT void cyverel_vt_destroy(Session *s)
{
    x264_encoder_close(s->encoder);
    free(s);
}
