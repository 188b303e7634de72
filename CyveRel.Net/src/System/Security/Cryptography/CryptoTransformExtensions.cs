/*
 * Disposes a crypto transform and swallows any exception, so a failing Dispose never escapes the
 * caller's cleanup.
 */
using System.Security.Cryptography;

namespace System.Security.Cryptography
{
    static class CryptoTransformExtensions
    {
        public static void DisposeSafe(this ICryptoTransform transform)
        {
            try
            {
                transform.Dispose();
            }
            catch { }
        }
    }
}
