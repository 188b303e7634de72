using Xenko.Core.Mathematics;

namespace CyveRel.Streamer;

/// <summary>
/// One display the streamer can capture: its CoreGraphics ID and its size in pixels as it is shown
/// (after rotation).
/// </summary>
public sealed class MonitorInfo
{
    public MonitorInfo(int displayID, Size2 size)
    {
        DisplayID = displayID;
        Size = size;
    }

    public int DisplayID { get; }

    public Size2 Size { get; }
}
