using CoreMedia;
using CyveRel.Net;

namespace CyveRel.Streamer;

public static class MacCodecExtensions
{
    public static VideoCodec ToVideoCodec(this MacCodec codec)
    {
        // Any codec not listed maps to H265Intel.
        return codec switch {
            MacCodec.AppleH264 => VideoCodec.H264,
            MacCodec.AppleHEVC or MacCodec.AppleHEVC10bit => VideoCodec.H265,
            _ => VideoCodec.H265Intel,
        };
    }

    public static CMVideoCodecType ToCMVideoCodecType(this MacCodec codec)
    {
        // Every non-HEVC codec is encoded as H.264.
        return codec switch {
            MacCodec.AppleHEVC or MacCodec.AppleHEVC10bit => CMVideoCodecType.HEVC,
            _ => CMVideoCodecType.H264,
        };
    }
}
