/*
 * Reads and writes inside a caller-given window of a byte array: offset fixes where it starts,
 * capacity how far writes and seeks may go, and length how much holds readable data. The array is
 * never reallocated.
 */
using System;
using System.IO;

namespace CyveRel.Net;

/// <summary>
/// A stream over a fixed slice of a message buffer. Unlike MemoryStream, growing the length keeps
/// the bytes already in the slice, so a header read into the buffer survives SetLength.
/// </summary>
public sealed class MessageStream : Stream
{
    private readonly byte[] _buffer;
    private readonly int _offset;
    private readonly int _capacity;
    private int _length;
    private int _position;

    public MessageStream(byte[] buffer, int offset, int capacity)
    {
        _buffer = buffer;
        _offset = offset;
        _capacity = capacity;
    }

    public override bool CanRead => true;
    public override bool CanSeek => true;
    public override bool CanWrite => true;
    public override long Length => _length;

    public override long Position
    {
        get => _position;
        // Out-of-range positions are clamped rather than rejected, e.g. -5 becomes 0.
        set => _position = (int)Math.Clamp(value, 0, _capacity);
    }

    public override void SetLength(long value)
    {
        if(value < 0 || value > _capacity) throw new ArgumentOutOfRangeException(nameof(value));
        _length = (int)value;
        if(_position > _length) _position = _length;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        // Max(0, ...) covers a position past the length, e.g. position 10 with length 4 reads 0
        // bytes instead of a negative count.
        var n = Math.Max(0, Math.Min(count, _length - _position));
        Buffer.BlockCopy(_buffer, _offset + _position, buffer, offset, n);
        _position += n;
        return n;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        // The whole write is refused before any copy, e.g. capacity 100, position 90 and 20 bytes
        // throws and leaves buffer and position unchanged.
        if(_position + count > _capacity) throw new NotSupportedException("The message is full.");
        Buffer.BlockCopy(buffer, offset, _buffer, _offset + _position, count);
        _position += count;
        // Writing past the current end extends the length; overwriting earlier bytes leaves it as
        // is.
        if(_position > _length) _length = _position;
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        Position = origin switch
        {
            SeekOrigin.Current => _position + offset,
            SeekOrigin.End => _length + offset,
            _ => offset
        };
        return _position;
    }

    public override void Flush() {}
}
