/*
 * Maps the streamer's codec choice to the network codec id and to the CoreMedia type the
 * VideoToolbox encoder uses; both HEVC variants share one CoreMedia type, and the 10-bit one is
 * selected by profile in the encoder.
 */
using CoreMedia;
using CyveRel.Net;

namespace CyveRel.Streamer;

public static class MacCodecExtensions
{
    public static VideoCodec ToVideoCodec(this MacCodec codec)
    {
        // Any codec not listed (x264) is H.264.
        return codec switch {
            MacCodec.AppleHEVC => VideoCodec.HEVC,
            MacCodec.AppleHEVC10bit => VideoCodec.HEVC10bit,
            _ => VideoCodec.H264,
        };
    }

    public static CMVideoCodecType ToCMVideoCodecType(this MacCodec codec)
    {
        return codec switch {
            MacCodec.AppleHEVC or MacCodec.AppleHEVC10bit => CMVideoCodecType.HEVC,
            _ => CMVideoCodecType.H264,
        };
    }
}
