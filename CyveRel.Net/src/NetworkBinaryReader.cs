using System.Buffers.Binary;
using System.IO;
using System.Net;

namespace CyveRel.Net;

/// <summary>
/// Reads numbers in network byte order (big-endian).
/// </summary>
public sealed class NetworkBinaryReader : BinaryReader
{
    public NetworkBinaryReader(Stream input) : base(input) {}

    public override int ReadInt32() => BinaryPrimitives.ReadInt32BigEndian(ReadBytes(4));

    /// <summary>
    /// An address as its length in bytes (4 or 16) and its bytes, then the port as two bytes.
    /// </summary>
    public IPEndPoint ReadIPEndPoint()
    {
        var address = new IPAddress(ReadBytes(ReadByte()));
        var port = BinaryPrimitives.ReadUInt16BigEndian(ReadBytes(2));
        return new IPEndPoint(address, port);
    }
}
