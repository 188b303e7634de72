// Stand-in for the macOS SDK (CoreFoundation namespace): dispatch queues served by threads (the main
// queue is the main loop) and CFString over the native stand-in's strings.
using MacOSStandIn;
using ObjCRuntime;
using System.Collections.Concurrent;

namespace CoreFoundation
{
    /// <summary>
    /// Non-main queues run their blocks in order on one background thread fed by a blocking
    /// collection, while the main queue hands its blocks to MainLoop.
    /// </summary>
    public enum DispatchQualityOfService { Default = 0x15, UserInteractive = 0x21, UserInitiated = 0x19, Utility = 0x11, Background = 0x09 }

    /// <summary>
    /// A serial queue runs its blocks in order on its own thread; the main queue runs them on the main
    /// loop.
    /// </summary>
    public class DispatchQueue : IDisposable
    {
        private readonly BlockingCollection<Action>? _blocks;
        private readonly Thread? _thread;
        private readonly bool _main;

        public class Attributes
        {
            public bool Concurrent { get; set; }
            public DispatchQualityOfService QualityOfService { get; set; }
            public int RelativePriority { get; set; }
        }

        private DispatchQueue() => _main = true;

        public DispatchQueue(string label, Attributes attributes) : this(label, attributes.Concurrent) { }

        /// <summary>
        /// The concurrent flag is ignored, unlike GCD: blocks always run one at a time.
        /// </summary>
        public DispatchQueue(string label, bool concurrent = false)
        {
            Label = label;
            _blocks = new BlockingCollection<Action>();
            _thread = new Thread(Serve) { IsBackground = true, Name = label };
            _thread.Start();
        }

        public static DispatchQueue MainQueue { get; } = new DispatchQueue { Label = "com.apple.main-thread" };

        public string Label { get; private set; } = string.Empty;

        internal bool IsCurrent => _main ? MainLoop.IsMainThread : Thread.CurrentThread == _thread;

        public void DispatchAsync(Action action)
        {
            if (_main)
                MainLoop.Post(action);
            else if (!_blocks!.IsAddingCompleted)
                _blocks.Add(action);
        }

        public void DispatchSync(Action action)
        {
            if (_main)
            {
                MainLoop.Send(action);
                return;
            }
            // A block dispatched synchronously from the queue's own thread runs inline here, where
            // GCD would deadlock.
            if (IsCurrent)
            {
                action();
                return;
            }
            using var done = new ManualResetEventSlim();
            Exception? error = null;
            DispatchAsync(() =>
            {
                try { action(); }
                catch (Exception e) { error = e; }
                finally { done.Set(); }
            });
            done.Wait();
            if (error is not null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(error);
        }

        private void Serve()
        {
            foreach (var block in _blocks!.GetConsumingEnumerable())
            {
                try
                {
                    block();
                }
                catch (Exception e) when (Runtime.RaiseManagedException(e))
                {
                }
            }
        }

        public void Dispose()
        {
            if (!_main)
                _blocks!.CompleteAdding();
        }
    }

    public static class CFString
    {
        /// <summary>
        /// A new CoreFoundation string of the native stand-in, owned by the caller.
        /// </summary>
        public static IntPtr CreateNative(string? value) => value is null ? IntPtr.Zero : Native.CFStringCreateWithCString(IntPtr.Zero, value, 0x08000100);

        public static string? FromHandle(IntPtr handle) => Native.GetString(handle);
    }
}
