/*
 * Treats both remote and local video sources as video; every other streaming source is not video.
 */
using CyveRel.Interfaces;
using Xenko.Core.Mathematics;

namespace CyveRel.Net
{
    public static class StreamingSourceExtensions
    {
        public static bool IsVideo(this StreamingSource source)
        {
            return source == StreamingSource.Video || source == StreamingSource.LocalVideo;
        }
    }
}
