/*
 * Reads until a buffer range is full or the stream ends, and closes streams without letting
 * exceptions escape.
 */
using System.IO;

namespace System
{
    public static class StreamExtensions
    {
        public static int ReadBytes(this Stream stream, byte[] buffer, int offset, int count)
        {
            var startOffset = offset;

            do
            {
                // Read may return fewer bytes than asked, so the loop continues; the result is
                // short only at end of stream, e.g. asking 100 with 60 left gives 60. A zero count
                // still makes one Read call.
                var bytesRead = stream.Read(buffer, offset, count);

                if (bytesRead == 0)
                    break;

                offset += bytesRead;
                count -= bytesRead;
            }
            while (count > 0);

            return offset - startOffset;
        }

        public static void CloseSafe(this Stream stream)
        {
            try
            {
                stream?.Close();
            }
            catch
            {
            }
        }
    }
}
