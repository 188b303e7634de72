/*
 * Names streaming sources as byte values 0 to 3 in declaration order.
 */
namespace CyveRel.Net
{
    public enum StreamingSource : byte
    {
        Desktop,
        VR,
        Video,
        LocalVideo,
    }

}
