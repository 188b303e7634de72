/*
 * Frames, pools, sends and receives binary messages with a 5-byte header made of a type byte and a
 * 4-byte body length. Incoming messages are read from a stream into a pooled buffer, or into a
 * dedicated array when they are too big. Outgoing ones are filled through the writers, and SendTo
 * then stamps the header and writes the frame under the client's write lock. Pooled messages go
 * back to the shared pool on Dispose, so whoever holds a message must dispose it exactly once and
 * stop using it afterwards.
 */
using System;
using System.IO;
using System.IO.Hashing;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using K4os.Compression.LZ4.Streams;

using CyveRel.Core;

namespace CyveRel.Net;

public sealed class NetMessage : IDisposable
{
    /// <summary>
    /// The largest message body a peer may announce; a longer one is refused before any buffer is allocated.
    /// </summary>
    private const int MaxMessageLength = 64 * 1024 * 1024;

    /// <summary>
    /// Holds reusable messages; its factory makes a message with its own 262144-byte array.
    /// </summary>
    private static readonly ConcurrentPool<NetMessage> _pool;

    private readonly byte[] _buffer;
    /// <summary>
    /// Start of this message's slice in _buffer; it is nonzero only for messages that share the
    /// static array.
    /// </summary>
    private readonly int _offset;
    /// <summary>
    /// True when Dispose should return the message to _pool; oversize messages are simply dropped.
    /// </summary>
    private readonly bool _pooled;
    private readonly MessageStream _stream;

    static NetMessage()
    {
        _pool = new ConcurrentPool<NetMessage>(0, static () => new NetMessage());

        // Eight pooled messages share one array, each owning a 262144-byte slice at offsets 0,
        // 262144, 524288 and so on.
        var sharedBuffer = new byte[262144 * 8];
        var sharedOffset = 0;

        for(var i = 0; i < 8; i++)
        {
            _pool.Add(new NetMessage(sharedBuffer, sharedOffset, true));
            sharedOffset += 262144;
        }
    }

    private NetMessage() : this(new byte[262144], 0, true) {}
    private NetMessage(byte[] buffer, int offset, bool pooled)
    {
        _buffer = buffer;
        _offset = offset;
        _pooled = pooled;
        // Pooled messages get a 262144-byte stream window starting at their offset; oversize ones
        // span their whole array.
        _stream = new MessageStream(buffer, offset, pooled ? 262144 : buffer.Length);

        Reader = new NetworkBinaryReader(_stream);
        TextReader = new StreamReader(_stream);
        Writer = new NetworkBinaryWriter(_stream);
        TextWriter = new StreamWriter(_stream);
    }

    public MessageType MessageType { get; private set; }

    public NetworkBinaryReader Reader { get; }
    public StreamReader TextReader { get; }
    public NetworkBinaryWriter Writer { get; }
    public StreamWriter TextWriter { get; }

    public int Length
    {
        get => (int)_stream.Length;
        private set => _stream.SetLength(value);
    }

    private long Position
    {
        set => _stream.Position = value;
    }

    /// <summary>
    /// Reads one framed message, and the caller owns the result and must dispose it. A clean end of
    /// stream before any header byte is reported as TaskCanceledException, and a truncated body as
    /// EndOfStreamException. Every failure returns the message to the pool before rethrowing.
    /// </summary>
    internal static async Task<NetMessage> ReceiveMessageAsync(Stream stream, CancellationToken cancellationToken)
    {
        var message = _pool.Take();

        int read;
        try
        {
            // The header may arrive in several segments; fewer than 5 bytes are returned only at the stream's end.
            read = await stream.ReadAtLeastAsync(message._buffer.AsMemory(message._offset, 5), 5, false, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            message.Dispose();
            throw;
        }

        if(read == 0)
        {
            message.Dispose();
            throw new TaskCanceledException();
        }

        try
        {
            // Exposes only the bytes actually read, so the reader parses the header from them.
            message.Length = read;

            var messageType = (MessageType)message.Reader.ReadByte();
            var length = message.Reader.ReadInt32();
            if(length < 0 || length > MaxMessageLength)
            {
                throw new InvalidDataException("Invalid message length.");
            }

            // Example: a body length of 300000 gives 300005, which exceeds a pooled buffer and
            // takes the oversize path below.
            var totalMessageLength = length + 5;

            // If the message is larger than standard internal buffers - create a new message with larger buffers
            if(totalMessageLength > 262144)
            {
                var largeMessage = new NetMessage(new byte[totalMessageLength], 0, false);
                message.Dispose();
                message = largeMessage;
                message.Length = read;
                message.Position = 5;
            }

            message.MessageType = messageType;
            if(length > 0)
            {
                // Length grows before the copy so that it covers header plus body once the loop
                // has filled them.
                message.Length += length;
                var offset = message._offset + 5;
                // Keeps reading until the announced body is complete, because one read may return
                // only part of it.
                do
                {
                    read = stream.Read(message._buffer, offset, length);
                    if(read == 0) throw new EndOfStreamException();
                    offset += read;
                    length -= read;
                } while(length > 0);
            }

            return message;
        }
        catch
        {
            message.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Stamps the header over the first 5 bytes, using the current length minus 5 as the body size.
    /// It writes the frame under the client's write lock so that frames from different threads do
    /// not interleave. The message is always disposed afterwards, even when the client is not
    /// connected, and a write failure disconnects the client instead of throwing.
    /// </summary>
    public void SendTo(NetClient client)
    {
        if(!client.Connected)
        {
            Dispose();
            return;
        }

        var length = (int)_stream.Length;

        _stream.Position = 0;
        Writer.Write((byte)MessageType);
        Writer.Write(length - 5);

        try
        {
            using(client.AcquireWriteLock())
            {
                if(_pooled)
                {
                    client.Stream?.Write(_buffer, _offset, length);
                }
                else
                {
                    client.Stream?.Write(_buffer, 0, length);
                }
            }
        }
        catch
        {
            client.Disconnect();
        }
        finally
        {
            Dispose();
        }

    }

    public override string ToString()
    {
        return MessageType.ToString();
    }

    /// <summary>
    /// Resets the length so that a reused message starts empty; only pooled messages go back to the
    /// pool.
    /// </summary>
    public void Dispose()
    {
        Length = 0;
        if(_pooled)
        {
            _pool.Add(this);
        }
    }

    /// <summary>
    /// Reserves the 5 header bytes and places the writers after them; SendTo fills in the header
    /// itself.
    /// </summary>
    public static NetMessage CreateOutgoing(MessageType type)
    {
        var message = _pool.Take();
        message.Length = 5;
        message.Position = 5;
        message.MessageType = type;
        return message;
    }

    /// <summary>
    /// Takes a pooled message unless maxSize plus the header exceeds 262144; for example, maxSize
    /// 262140 gives 262145 and a dedicated array.
    /// </summary>
    public static NetMessage CreateOutgoing(MessageType type, int maxSize)
    {
        var size = maxSize + 5;
        var message = size > 262144 ? new NetMessage(new byte[size], 0, false) : _pool.Take();

        message.Length = 5;
        message.Position = 5;
        message.MessageType = type;

        return message;
    }
}
