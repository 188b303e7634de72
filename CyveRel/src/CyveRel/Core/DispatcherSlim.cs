using System;
using System.Threading;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Runtime.ExceptionServices;

namespace CyveRel.Core
{
    /// <summary>
    /// Provides services for managing work items on a monitor-thread. The primary goal of the DispatcherSlim is to make it easy 
    /// to post and service <see cref="DispatcherOperation"/> objects instance.
    /// </summary>
    public class DispatcherSlim : SynchronizationContext
    {
        /// <summary>
        /// Captured by the field initializer, so the owning thread is whichever thread constructs
        /// the dispatcher.
        /// </summary>
        private readonly Thread _destinationThread = Thread.CurrentThread;
        private readonly ConcurrentQueue<DispatcherOperation> _operations = new ConcurrentQueue<DispatcherOperation>();

        private readonly ConcurrentPool<ManualResetEventSlim> _resetEventsPool;

        public DispatcherSlim()
        {
            _resetEventsPool = new ConcurrentPool<ManualResetEventSlim>(1);
            // Installs this dispatcher as the constructing thread's synchronization context.
            SetSynchronizationContext(this);
        }

        /// <summary>
        /// Determines whether the calling thread is the thread associated with this monitor-object .
        /// </summary>
        /// <returns>
        /// True if the calling thread is the monitor-thread; otherwise, false.
        /// </returns>
        public bool CheckAccess()
        {
            return Thread.CurrentThread == _destinationThread;
        }

        /// <summary>
        /// Synchronously runs a code block on the monitor-thread. The delegate will run on the calling thread if 
        /// that thread is the monitor-thread for this dispatcher.
        /// </summary>
        /// <param name="action">A delegate that represents the code to run.</param>
        public void Invoke(Action action)
        {
            // On the owning thread the delegate runs inline, because waiting on the queue here
            // would block the only thread that drains it.
            if (Thread.CurrentThread == _destinationThread)
            {
                action();
                return;
            }

            ManualResetEventSlim resetEvent = _resetEventsPool.Take();

            Exception exception;
            using (var op = DispatcherOperation.Create(action, resetEvent))
            {
                _operations.Enqueue(op);
                // Returns only after the owning thread calls RunCallbacks and runs this operation.
                resetEvent.Wait();
                exception = op.Exception;
            }
            
            // Reset before returning to the pool so the next caller gets an unsignaled event.
            resetEvent.Reset();
            _resetEventsPool.Add(resetEvent);
            // What the delegate threw reaches this caller.
            if (exception != null) ExceptionDispatchInfo.Throw(exception);
        }

        /// <summary>
        /// Synchronously runs a function block on the monitor-thread. The delegate will run on the calling thread if 
        /// that thread is the monitor-thread for this dispatcher.
        /// </summary>
        /// <param name="func">A delegate that represents the code to run.</param>
        public TResult Invoke<TResult>(Func<TResult> func)
        {
            if (Thread.CurrentThread == _destinationThread)
            {
                return func();
            }

            ManualResetEventSlim resetEvent = _resetEventsPool.Take();

            TResult result = default(TResult);
            Exception exception;
            using (var op = DispatcherOperation<TResult>.Create(func, resetEvent))
            {
                _operations.Enqueue(op);               
                resetEvent.Wait();
                // Read the result before the using block disposes the operation.
                result = op.Result;
                exception = op.Exception;
            }
            resetEvent.Reset();
            _resetEventsPool.Add(resetEvent);
            if (exception != null) ExceptionDispatchInfo.Throw(exception);

            return result;
        }

        /// <summary>
        /// Asynchronously queues a code block to run on the monitor-thread.
        /// </summary>
        /// <param name="action">A delegate that represents the code to run.</param>
        public Task InvokeAsync(Action action)
        {
            var tsk = new TaskCompletionSource<object>();
            _operations.Enqueue(DispatcherOperation<object>.Create(action, tsk));
            return tsk.Task;
        }

        /// <summary>
        /// Asynchronously queues a function block to run on the monitor-thread.
        /// </summary>
        /// <param name="func">A delegate that represents the code to run.</param>
        public Task<TResult> InvokeAsync<TResult>(Func<TResult> func)
        {
            var tsk = new TaskCompletionSource<TResult>();
            _operations.Enqueue(DispatcherOperation<TResult>.Create(func, tsk));
            return tsk.Task;
        }

        public void RunCallbacks()
        {
            // Snapshot the count so work queued while draining, including by the callbacks
            // themselves, waits for the next call instead of keeping this loop running.
            int count = _operations.Count;
            while (count-- > 0 && _operations.TryDequeue(out var op))
            {
                // A null entry ends the current drain and leaves any later items for the next
                // call.
                if(null == op)
                {
                    break;
                }
                try
                {
                    op.Invoke();
                }
                catch (Exception ex) when (null != op.ResetEvent)
                {
                    // The blocked caller rethrows it, so it is woken below.
                    op.Exception = ex;
                }
                // Operations with an event belong to a blocked caller, which disposes them after
                // waking; the rest are disposed here.
                if (null != op.ResetEvent)
                {
                    op.ResetEvent.Set();
                }
                else
                {
                    op.Dispose();
                }
            }
        }

        /// <summary>
        /// Executes a delegate synchronously on the thread that this DispatcherSlim is associated with. If the
        /// send is executed on a <see cref="DispatcherSlim"/>, the delegate will run on the monitor-object of the
        /// <see cref="DispatcherSlim"/>.
        /// </summary>
        /// <param name="callback">A delegate to be called.</param>
        /// <param name="state">The object to pass to the delegate.</param>
        public override void Send(SendOrPostCallback callback, object state)
        {
            if (Thread.CurrentThread == _destinationThread)
            {
                callback(state);
                return;
            }

            var resetEvent = _resetEventsPool.Take();

            Exception exception;
            using (var op = DispatcherOperation.Create(callback, state, resetEvent))
            {
                _operations.Enqueue(op);
                resetEvent.Wait();
                exception = op.Exception;
            }
            resetEvent.Reset();
            _resetEventsPool.Add(resetEvent);
            if (exception != null) ExceptionDispatchInfo.Throw(exception);
        }

        /// <summary>
        /// Executes a delegate asynchronously on the thread that this DispatcherSlim is associated with. If the
        /// send is executed on a <see cref="DispatcherSlim"/>, the delegate will run on the monitor-object of the
        /// <see cref="DispatcherSlim"/>.
        /// </summary>
        /// <param name="callback">A delegate to be called.</param>
        /// <param name="state">The object to pass to the delegate.</param>
        public override void Post(SendOrPostCallback callback, object state)
        {
            // Never blocks; RunCallbacks disposes the operation after running it.
            _operations.Enqueue(DispatcherOperation.Create(callback, state, null));
        }
    }
}
