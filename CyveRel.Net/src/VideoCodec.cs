/*
 * Lists video codec choices, adding display names where an identifier can't hold the dot, plus
 * sign or space the shown name needs.
 */
using SmartAssembly.Attributes;
using CyveRel.Core;

namespace CyveRel.Net
{
    [DoNotPruneType, DoNotObfuscateType]
    public enum VideoCodec
    {
        Automatic,
        [EnumDisplayName("H.264")]
        H264,
        HEVC,
        VP8,
        VP9,
        [EnumDisplayName("H.264+")]
        H264Plus,
        [EnumDisplayName("HEVC 10-bit")]
        HEVC10bit,
        /// <summary>
        /// AV1 is pinned at 10, leaving 7 to 9 unused, and AV110bit follows as 11.
        /// </summary>
        AV1 = 10,
        [EnumDisplayName("AV1 10-bit")]
        AV110bit
    }
}
