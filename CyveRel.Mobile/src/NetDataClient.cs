using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using CyveRel.Net;

namespace CyveRel.Mobile
{
    /// <summary>
    /// The data channel: the headset's FrameData one way, and each encoded video frame the other way
    /// as its FrameMetadata header followed by DataSize bytes.
    /// </summary>
    public class NetDataClient : NetClient
    {
        private static readonly int MetadataSize = Marshal.SizeOf<FrameMetadata>();
        private readonly byte[] _frameBuffer = new byte[FrameData.Size];
        private readonly byte[] _metadataBuffer = new byte[MetadataSize];
        private readonly object _writeLock = new object();
        private byte[] _writeBuffer = new byte[1 << 20];

        public NetDataClient(IPEndPoint localEP) : base(localEP, false) { }

        public void ReadFrameData(FrameData frameData)
        {
            var stream = Stream ?? throw new IOException("Not connected");
            stream.ReadExactly(_frameBuffer, 0, _frameBuffer.Length);
            frameData.Read(_frameBuffer);
        }

        public void WriteFrameData(FrameData frameData)
        {
            var buffer = new byte[FrameData.Size];
            frameData.Write(buffer);
            Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// The frame goes out in one write, header and bytes together, from a buffer kept for it.
        /// </summary>
        public void WriteFrame(FrameMetadata metadata, ReadOnlySpan<byte> data)
        {
            metadata.DataSize = data.Length;
            lock (_writeLock)
            {
                if (_writeBuffer.Length < MetadataSize + data.Length)
                    _writeBuffer = new byte[(MetadataSize + data.Length) * 2];
                MemoryMarshal.Write(_writeBuffer, in metadata);
                data.CopyTo(_writeBuffer.AsSpan(MetadataSize));
                Write(_writeBuffer, 0, MetadataSize + data.Length);
            }
        }

        /// <summary>
        /// Blocks for the next video frame; the bytes land in data, which grows as needed.
        /// </summary>
        public FrameMetadata ReadFrame(ref byte[] data)
        {
            var stream = Stream ?? throw new IOException("Not connected");
            stream.ReadExactly(_metadataBuffer, 0, MetadataSize);
            var metadata = MemoryMarshal.Read<FrameMetadata>(_metadataBuffer);
            if (metadata.DataSize < 0)
                throw new InvalidDataException("Negative frame size");
            if (data.Length < metadata.DataSize)
                data = new byte[metadata.DataSize];
            stream.ReadExactly(data, 0, metadata.DataSize);
            return metadata;
        }

        /// <summary>
        /// Without a stream (between sessions, or while the next one connects) the write fails and
        /// leaves the channel as it is; a failed write on the stream disconnects it.
        /// </summary>
        private void Write(byte[] buffer, int offset, int count)
        {
            var stream = Stream ?? throw new IOException("Not connected");
            try
            {
                lock (_writeLock)
                {
                    stream.Write(buffer, offset, count);
                }
            }
            catch (Exception)
            {
                Disconnect();
                throw;
            }
        }
    }
}
