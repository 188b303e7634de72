/*
 * Wraps a stream so that every Write becomes one self-contained encrypted chunk, and reads decrypt
 * those chunks back. A chunk holds a payload length in 7-bit variable-length form, then the
 * payload, then random filler up to a 16-byte boundary, all encrypted by one TransformBlock call.
 * Each transform is built lazily once and then reused. In chaining modes this means each chunk
 * continues the cipher state left by the one before, so a reader must take chunks in the order
 * they were written. Read and ReadByte serve bytes from the current decrypted chunk and fetch the
 * next chunk only when it is used up.
 */
using CyveRel.Core;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace CyveRel.Net
{
    public class AesStream : Stream
    {
        /// <summary>
        /// One generator, shared by all instances, supplies the filler bytes for Write.
        /// </summary>
        static readonly RNGCryptoServiceProvider _rng = new RNGCryptoServiceProvider();

        readonly Stream _stream;
        /// <summary>
        /// Used only to build transforms: its Mode, Key and IV are copied, and nothing else of it
        /// is read.
        /// </summary>
        readonly Aes _aes;
        ICryptoTransform _encryptor;
        ICryptoTransform _decryptor;
        /// <summary>
        /// True only for streams built from an Aes. A decryptor handed in by the caller stays the
        /// caller's, and Dispose leaves it alone.
        /// </summary>
        bool _releaseDecryptor;
        byte[] _readBuffer;
        /// <summary>
        /// _readPos and _readLength bound the decrypted payload still unread in _readBuffer; after
        /// each chunk loads, they start just past the length header.
        /// </summary>
        int _readPos;
        int _readLength;
        byte[] _writeBuffer;
        /// <summary>
        /// Refilled for each Write that needs filler; its 16-byte length is also the block size
        /// that chunks are rounded up to.
        /// </summary>
        readonly byte[] _randomBytes = new byte[16];

        public AesStream(Stream stream, Aes aes)
        {
            _stream = stream;
            _aes = aes;
            _releaseDecryptor = true;
        }

        /// <summary>
        /// Only the decryptor is supplied, so this stream serves reads, and Dispose leaves the
        /// decryptor to its owner.
        /// </summary>
        public AesStream(Stream stream, ICryptoTransform decryptor)
        {
            _stream = stream;
            _decryptor = decryptor;
        }

        public override bool CanRead => _stream.CanRead;
        public override bool CanSeek => false;
        public override bool CanWrite => _stream.CanWrite;
        /// <summary>
        /// Length and Position report the wrapped stream, so they count encrypted bytes, including
        /// headers and filler, not payload.
        /// </summary>
        public override long Length => _stream.Length;
        public override long Position { get => _stream.Position; set => throw new NotSupportedException(); }

        /// <summary>
        /// Returns at most the rest of one chunk. A 100-byte request against a chunk holding 20
        /// payload bytes returns 20. A return of 0 means the wrapped stream gave no further block.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            var available = _readLength - _readPos;
            if (available == 0)
            {
                ReadNextChunk();
                available = _readLength - _readPos;
            }

            var copied = Math.Min(count, available);
            Array.Copy(_readBuffer, _readPos, buffer, offset, copied);
            _readPos += copied;
            return copied;
        }

        public override int ReadByte()
        {
            if ((_readLength - _readPos) == 0)
            {
                ReadNextChunk();
                if ((_readLength - _readPos) == 0)
                    return -1;
            }

            return _readBuffer[_readPos++];
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            _stream.SetLength(value);
        }

        /// <summary>
        /// Worked example for count 20: the header takes 1 byte, so dataLength is 21 and
        /// blockLength is 32. Eleven random bytes fill the tail, and the 32 bytes are then
        /// encrypted in place and written.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            // Grows the reused buffer to hold the rounded chunk plus one spare 16-byte block.
            ArrayHelper.EnsureCapacity(ref _writeBuffer, _randomBytes.Length + (count + 4).RoundToMultiple(_randomBytes.Length));

            // The header goes at the very start of _writeBuffer, which is why the payload is
            // copied to offset headerLength.
            var headerLength = WritePayloadLength(count);

            var dataLength = count + headerLength;
            var blockLength = dataLength.RoundToMultiple(16);

            Array.Copy(buffer, offset, _writeBuffer, headerLength, count);

            var paddingLength = blockLength - dataLength;
            if (paddingLength > 0)
            {
                _rng.GetBytes(_randomBytes);
                Array.Copy(_randomBytes, 0, _writeBuffer, dataLength, paddingLength);
            }
            
            (_encryptor ?? (_encryptor = CreateTransform(true))).TransformBlock(_writeBuffer, 0, blockLength, _writeBuffer, 0);

            // The buffer now holds ciphertext, and the whole chunk goes straight to the wrapped
            // stream.
            _stream.Write(_writeBuffer, 0, blockLength);
        }

        /// <summary>
        /// Each Write has already passed its whole chunk to the wrapped stream, so nothing is
        /// buffered here.
        /// </summary>
        public override void Flush()
        {
        }

        /// <summary>
        /// The wrapped stream is not disposed here. Swapping each field with null means a second
        /// Dispose finds nothing left to release.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                var encryptor = Interlocked.Exchange(ref _encryptor, null);
                if (encryptor != null)
                    encryptor.DisposeSafe();

                if (_releaseDecryptor)
                {
                    var decryptor = Interlocked.Exchange(ref _decryptor, null);
                    if (decryptor == null) { return; }
                    decryptor.DisposeSafe();
                }
            }

        }

        /// <summary>
        /// Resets the window first, so at the end of the wrapped stream the window stays empty. It
        /// decrypts the first block to learn the payload length from its header, then reads and
        /// decrypts the rest of the chunk. Worked example for a 300-byte payload: the header takes
        /// 2 bytes, _readLength becomes 302, the chunk is 304 bytes, and 288 more bytes follow the
        /// first block.
        /// </summary>
        void ReadNextChunk()
        {
            _readPos = 0;
            _readLength = 0;

            ArrayHelper.EnsureCapacity(ref _readBuffer, 16);

            if (_stream.ReadBytes(_readBuffer, 0, 16) == 0)
                return;
            
            (_decryptor ?? (_decryptor = CreateTransform(false))).TransformBlock(_readBuffer, 0, 16, _readBuffer, 0);

            // _readPos now points past the header, so adding it turns the payload length into the
            // end offset of the payload.
            _readLength = ReadPayloadLength() + _readPos;

            var chunkLength = _readLength.RoundToMultiple(16);
            ArrayHelper.EnsureCapacity(ref _readBuffer, chunkLength);

            var remaining = chunkLength - 16;
            if (remaining > 0)
            {
                _stream.ReadBytes(_readBuffer, 16, remaining);
                _decryptor.TransformBlock(_readBuffer, 16, remaining, _readBuffer, 16);
            }
        }

        /// <summary>
        /// Each chunk is padded here, so the transforms run without padding whatever the Aes says:
        /// a depadding decryptor would hold back the last block of every chunk.
        /// </summary>
        ICryptoTransform CreateTransform(bool encrypt)
        {
            using var aes = Aes.Create();
            aes.Mode = _aes.Mode;
            aes.Padding = PaddingMode.None;
            return encrypt ? aes.CreateEncryptor(_aes.Key, _aes.IV) : aes.CreateDecryptor(_aes.Key, _aes.IV);
        }

        /// <summary>
        /// Decodes the base-128 length at _readPos, low 7 bits first, where bit 0x80 means another
        /// byte follows; a sixth byte is refused. For example, 0xAC 0x02 gives 0x2C | 2 &lt;&lt; 7
        /// = 300.
        /// </summary>
        int ReadPayloadLength()
        {
            int count = 0, bits = 0;
            byte b;

            do
            {
                if (bits == 5 * 7)
                    throw new FormatException("Bad string length. 7bit Int32 format");

                b = _readBuffer[_readPos++];
                count |= (b & 0x7F) << bits;
                bits += 7;
            }
            while ((b & 0x80) != 0);

            return count;
        }

        /// <summary>
        /// Writes the length in the same format at the start of _writeBuffer and returns its size:
        /// 1 byte below 128, 2 bytes below 16384, and up to 5.
        /// </summary>
        int WritePayloadLength(int length)
        {
            int count = 0;
            uint number = (uint)length;
            while (number >= 0x80)
            {
                _writeBuffer[count++] = (byte)(number | 0x80);
                number >>= 7;
            }
            _writeBuffer[count++] = (byte)number;

            return count;
        }

    }
}
