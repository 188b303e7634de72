/*
 * Disposes an object without letting any exception escape and does nothing for null. The attribute
 * lets the catch also see corrupted-state exceptions on runtimes that honour it.
 */
using System.Runtime.ExceptionServices;

namespace System
{
    public static class DisposableExtensions
    {
        [HandleProcessCorruptedStateExceptions]
        public static void DisposeSafe(this IDisposable disposable)
        {
            try
            {
                disposable?.Dispose();
            }
            catch
            {
            }
        }
    }
}
