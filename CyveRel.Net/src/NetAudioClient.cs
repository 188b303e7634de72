using System;
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;

namespace CyveRel.Net;

/// <summary>
/// The audio channel: each sample goes as a big-endian length and its PCM bytes, desktop sound to
/// the headset and the headset's microphone back.
/// </summary>
public class NetAudioClient : NetClient
{
    private readonly byte[] _header = new byte[4];

    public NetAudioClient(IPEndPoint localEP) : base(localEP, false) { }

    public void WriteSample(IntPtr data, int length)
    {
        var sample = new byte[4 + length];
        BinaryPrimitives.WriteInt32BigEndian(sample, length);
        Marshal.Copy(data, sample, 4, length);
        try
        {
            using (AcquireWriteLock())
            {
                Stream?.Write(sample, 0, sample.Length);
            }
        }
        catch (Exception)
        {
            Disconnect();
        }
    }

    /// <summary>
    /// Blocks for the next sample; 0 when the connection has ended.
    /// </summary>
    public int ReadSample(out byte[] sample)
    {
        sample = Array.Empty<byte>();
        var stream = Stream;
        if (stream == null)
        {
            return 0;
        }

        try
        {
            stream.ReadExactly(_header, 0, 4);
            var length = BinaryPrimitives.ReadInt32BigEndian(_header);
            if (length < 0)
            {
                throw new InvalidDataException("Negative sample length");
            }

            sample = new byte[length];
            stream.ReadExactly(sample, 0, length);
            return length;
        }
        catch (Exception) when (Status != ConnectionStatus.ConnectedToPeer || Stream == null)
        {
            return 0;
        }
        catch (Exception)
        {
            Disconnect();
            return 0;
        }
    }
}
