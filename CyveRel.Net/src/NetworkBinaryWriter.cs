/*
 * Overrides the int write and adds an endpoint write, both emitting big-endian bytes.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Net;

namespace CyveRel.Net;

/// <summary>
/// Writes numbers in network byte order (big-endian), as NetworkBinaryReader reads them.
/// </summary>
public sealed class NetworkBinaryWriter : BinaryWriter
{
    public NetworkBinaryWriter(Stream output) : base(output) {}

    public override void Write(int value)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(bytes, value);
        Write(bytes);
    }

    public void Write(IPEndPoint endPoint)
    {
        var address = endPoint.Address.GetAddressBytes();
        // An endpoint is a length byte (4 for IPv4, 16 for IPv6), the address bytes, then a
        // two-byte port, e.g. 8080 as 1F 90.
        Write((byte)address.Length);
        Write(address);
        Span<byte> port = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(port, (ushort)endPoint.Port);
        Write(port);
    }
}
