/*
 * Wraps a queued Action or SendOrPostCallback, together with its state and an optional reset
 * event, in a pooled object. Create takes an instance from a shared pool, Invoke runs the
 * delegate, and Dispose clears every field and returns the instance to the pool.
 */
using System;
using System.Threading;

namespace CyveRel.Core
{
    internal class DispatcherOperation : IDisposable
    {
        /// <summary>
        /// Starts with three instances built through Activator, which is why the public
        /// parameterless constructor exists.
        /// </summary>
        private static readonly ConcurrentPool<DispatcherOperation> _pool = new ConcurrentPool<DispatcherOperation>(3);

        public DispatcherOperation() { }

        public ManualResetEventSlim ResetEvent { get; protected set; }

        /// <summary>
        /// What the delegate threw, for the blocked caller to rethrow.
        /// </summary>
        public Exception Exception { get; set; }

        protected Delegate Delegate { get; set; }

        protected object State { get; set; }

        /// <summary>
        /// Delegates other than Action are cast to SendOrPostCallback and given State. Exceptions
        /// propagate to the caller, and this method does not set Exception.
        /// </summary>
        public virtual void Invoke()
        {
            if (Delegate is Action action)
            {
                action();
            }
            else
            {
                ((SendOrPostCallback)Delegate)(State);
            }
        }

        /// <summary>
        /// After Dispose the instance may be handed out again by Create, so it must not be touched
        /// further.
        /// </summary>
        public virtual void Dispose()
        {
            Exception = null;
            Delegate = null;
            State = null;
            ResetEvent = null;
            _pool.Add(this);
        }

        public static DispatcherOperation Create(Action action, ManualResetEventSlim resetEvent = null)
        {
            var operation = _pool.Take();
            operation.Delegate = action;
            operation.ResetEvent = resetEvent;
            return operation;
        }

        public static DispatcherOperation Create(SendOrPostCallback sendPostCallback, object state, ManualResetEventSlim resetEvent = null)
        {
            var operation = _pool.Take();
            operation.Delegate = sendPostCallback;
            operation.State = state;
            operation.ResetEvent = resetEvent;
            return operation;
        }
    }
}
