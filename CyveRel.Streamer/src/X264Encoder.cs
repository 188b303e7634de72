/*
 * Configures the native x264 library for low-latency H.264: the constructor builds a parameter
 * struct from the ultrafast/zerolatency preset, sets size, NV12 input and bitrate, and opens an
 * encoder whose handle _ptr later calls use. The Bitrate setter writes new rates into the same
 * struct and reconfigures the live encoder.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Xenko.Core.Mathematics;

namespace CyveRel.Streamer;

public partial class X264Encoder : VideoEncoder
{
    private const string DllName = "x264";
    private const int X264_CSP_NV12 = 4;
    private const int X264_RC_ABR = 2;
    private const int X264_TYPE_AUTO = 0;
    private const int X264_TYPE_IDR = 1;
    private const int X264_KEYINT_MAX_INFINITE = 1 << 30;

    private nint _ptr;
    private x264_param_t _param;
    private x264_picture_t _pic;
    private int _bitrate;
    private bool _disposed;

    public X264Encoder(Size2 frameSize, int bitrate)
    {
        _bitrate = bitrate;
        _param = new x264_param_t();

        x264_param_default_preset(ref _param, "ultrafast", "zerolatency");

        _param.i_width = frameSize.Width;
        _param.i_height = frameSize.Height;
        _param.i_csp = X264_CSP_NV12;

        // x264 takes kilobits per second: 8,000,000 bit/s becomes 8000, and the VBV cap and buffer
        // equal that rate, so the buffer holds one second of data.
        bitrate /= 1000;
        _param.rc.i_bitrate = bitrate;
        _param.rc.i_vbv_max_bitrate = bitrate;
        _param.rc.i_vbv_buffer_size = bitrate;
        _param.rc.i_rc_method = X264_RC_ABR;

        // Annex B start codes and repeated headers put the parameter sets before each key frame in
        // the output stream.
        _param.b_annexb = 1;
        _param.b_repeat_headers = 1;
        _param.i_log_level = 0; // NONE = -1; ERROR = 0, WARNING = 1, INFO = 2, DEBUG = 3

        ref x264_image_t img = ref _pic.img;
        img.i_csp = X264_CSP_NV12;
        // NV12 stores luma in one plane and interleaved chroma in a second, hence two planes.
        img.i_plane = 2;

        _ptr = x264_encoder_open_164(ref _param);
    }

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int x264_param_default_preset(ref x264_param_t param, string preset, string tune);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint x264_encoder_open_164(ref x264_param_t param);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern void x264_encoder_close(nint ptr);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int x264_encoder_reconfig(nint x264, ref x264_param_t param);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static unsafe extern int x264_encoder_encode(nint ptr, out x264_nal_t* pp_nal, out int pi_nal, ref x264_picture_t pic_in, out x264_picture_t pic_out);

    public override int Bitrate
    {
        get => _bitrate;
        set
        {
            if(value != _bitrate)
            {
                _bitrate = value;
                // Same kilobit conversion as the constructor.
                value /= 1000;

                _param.rc.i_bitrate = value;
                _param.rc.i_vbv_max_bitrate = value;
                _param.rc.i_vbv_buffer_size = value;
                x264_encoder_reconfig(_ptr, ref _param);
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        _disposed = true;

        // Exchange hands the handle to one caller only, so the encoder is closed at most once; the
        // close runs on a task 100 ms later.
        var ptr = Interlocked.Exchange(ref _ptr, 0);
        if(ptr != 0)
        {
            _ = Task.Delay(100).ContinueWith((t) => x264_encoder_close(ptr));
        }
    }
}
