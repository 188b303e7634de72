using System.Net;
using CyveRel.Interfaces;

namespace CyveRel.Net;

/// <summary>
/// What both ends of a streaming connection agree on: the server region in use, and the three
/// channels (messaging, frame data, audio), each with its LAN port and its own connection ID at the
/// relay.
/// </summary>
public static class NetHelper
{
    public const int MessagingChannel = 0;
    public const int DataChannel = 1;
    public const int AudioChannel = 2;

    private static readonly int[] _ports = { 38851, 38852, 38853 };

    public static ServerRegion Region { get; set; } = ServerRegion.Default;

    /// <summary>
    /// The port a channel listens on for a headset on the LAN.
    /// </summary>
    public static int GetPort(int channel) => _ports[channel];

    /// <summary>
    /// A channel's connection ID at the relay: the computer's ID with the channel number folded into
    /// its last byte, so the three channels pair separately.
    /// </summary>
    public static byte[] GetConnectionID(byte[] connectionID, int channel)
    {
        var id = (byte[])connectionID.Clone();
        id[^1] ^= (byte)channel;
        return id;
    }

    public static IPEndPoint GetLocalEndPoint(int channel) => new(NetClient.AnyAddress, GetPort(channel));
}
