/*
 * Caches the running process and its id and name once. It offers a best-effort priority setter and
 * a self-kill, and it detects another live instance by looking for processes with the same name
 * that are not fully suspended.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace CyveRel.Core
{
    public static class CurrentProcess
    {
        private static readonly Process _process;
        private static readonly IntPtr _processHandle;

        static CurrentProcess()
        {
            _process = Process.GetCurrentProcess();
            // Reading Handle opens the process handle once here, and it is kept for the life of
            // the type.
            _processHandle = _process.Handle;
            Id = _process.Id;
            Name = _process.ProcessName;
        }

        public static int Id { get; }

        public static string Name { get; }

        public static ProcessPriorityClass PriorityClass
        {
            set
            {
                try
                {
                    // Assigns only when the priority differs. Any error, such as being denied the
                    // change, is swallowed.
                    if (value != _process.PriorityClass)
                    {
                        _process.PriorityClass = value;
                    }
                }
                catch
                {
                }
            }
        }

        public static bool IsAlreadyRunning()
        {
            try
            {
                //Excludes the Current Process, in case has not exited yet
                Process[] processes = Process.GetProcessesByName(Name).Where(p => p.Id != Id).ToArray();
                foreach (Process p in processes)
                {
                    try
                    {
                        if (!p.HasExited) // Process didn't quit yet.
                        {
                            // Another process counts as running unless every one of its threads is
                            // waiting with reason Suspended, so a frozen leftover instance is
                            // ignored.
                            if (p.Threads.Cast<ProcessThread>().Any(t => t.ThreadState != System.Diagnostics.ThreadState.Wait || t.WaitReason != ThreadWaitReason.Suspended))
                            {
                                return true;
                            }
                        }
                    }
                    catch
                    {
                        // If a process cannot be inspected, for example because access is denied
                        // or it exits during the check, it is treated as running.
                        return true;
                    }
                }
            }
            catch
            {
            }
            // Also reached when the process lookup itself throws.
            return false;
        }

        public static void Kill()
        {
            //Kill Current Process, don't wait!
            try
            {
                // Ends this very process. The call does not wait for it to exit, and errors are
                // ignored.
                _process.Kill();
            }
            catch
            {
            }
        }
    }
}
