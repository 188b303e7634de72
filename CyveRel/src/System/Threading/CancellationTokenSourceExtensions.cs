/*
 * Cancels a token source, doing nothing for null and swallowing any exception, including one from
 * a disposed source or from a registered callback.
 */
namespace System.Threading
{
    public static class CancellationTokenSourceExtensions
    {
        public static void CancelSafe(this CancellationTokenSource cancellationTokenSource)
        {
            try
            {
                cancellationTokenSource?.Cancel();
            }
            catch
            {
            }
        }
    }
}
