/*
 * Kills a process, doing nothing for null and swallowing any exception Kill throws, such as for a
 * process that has already exited.
 */
namespace System.Diagnostics
{
    public static class ProcessExtensions
    {
        public static void KillGracefully(this Process process)
        {
            try
            {
                process?.Kill();
            }
            catch
            {
            }
        }
    }
}
