/*
 * Extends the pooled operation so that a Func can return a value. The result is either stored in
 * Result for a waiting caller or pushed into a TaskCompletionSource for awaiting code.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CyveRel.Core
{
    internal class DispatcherOperation<TResult> : DispatcherOperation
    {
        /// <summary>
        /// A static field of a generic class, so each TResult gets its own pool, starting with one
        /// instance.
        /// </summary>
        private static readonly ConcurrentPool<DispatcherOperation<TResult>> _pool = new ConcurrentPool<DispatcherOperation<TResult>>(1);

        public DispatcherOperation() { }

        public TResult Result { get; private set; }

        public TaskCompletionSource<TResult> Tcs { get; private set; }

        /// <summary>
        /// With a Tcs, both the result and any exception go to the task and nothing is thrown.
        /// Without one, the value lands in Result and exceptions propagate.
        /// </summary>
        public override void Invoke()
        {
            if (Tcs != null)
            {
                try
                {
                    if (Delegate is Action action)
                    {
                        action();
                        // An Action has no return value, so the task completes with
                        // default(TResult).
                        Tcs.TrySetResult(default(TResult));
                    }
                    else
                    {
                        Tcs.TrySetResult(((Func<TResult>)Delegate)());
                    }
                }
                catch (Exception ex)
                {
                    Tcs.TrySetException(ex);
                }
            }
            else
            {
                if (Delegate is Action action)
                {
                    action();
                    Result = default(TResult);
                }
                else
                {
                    Result = ((Func<TResult>)Delegate)();
                }
            }
        }

        /// <summary>
        /// Repeats the base clearing instead of calling it, so the object returns to this generic
        /// pool rather than to the base pool.
        /// </summary>
        public override void Dispose()
        {
            Tcs = null;
            Result = default(TResult);
            Exception = null;
            Delegate = null;
            State = null;
            ResetEvent = null;
            _pool.Add(this);
        }

        /// <summary>
        /// Blocking form: the caller waits on resetEvent and then reads Result.
        /// </summary>
        public static DispatcherOperation<TResult> Create(Func<TResult> func, ManualResetEventSlim resetEvent = null)
        {
            var operation = _pool.Take();
            operation.Delegate = func;
            operation.ResetEvent = resetEvent;
            return operation;
        }

        /// <summary>
        /// Awaitable form: the action's completion completes the task with default(TResult).
        /// </summary>
        public static DispatcherOperation<TResult> Create(Action action, TaskCompletionSource<TResult> taskCompletionSource)
        {
            var operation = _pool.Take();
            operation.Delegate = action;
            operation.Tcs = taskCompletionSource;
            return operation;
        }

        public static DispatcherOperation<TResult> Create(Func<TResult> func, TaskCompletionSource<TResult> taskCompletionSource)
        {
            var operation = _pool.Take();
            operation.Delegate = func;
            operation.Tcs = taskCompletionSource;
            return operation;
        }
    }
}
