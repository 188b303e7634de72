/*
 * Adds fire-and-forget markers and timeouts for tasks. TimeoutAfter returns a proxy task that a
 * one-shot Timer faults with TimeoutException, while a continuation on the watched task stops the
 * timer and copies its outcome into the proxy through MarshalTaskResults. Both sides use TrySet
 * calls, so whichever finishes first decides the proxy's outcome. The watched task itself keeps
 * running after a timeout.
 */
namespace System.Threading.Tasks
{
    public static partial class TaskExtensions
    {
        /// <summary>
        /// Does nothing with the task; calling it shows that the task is deliberately not awaited,
        /// and its exceptions are not observed here.
        /// </summary>
        public static void Forget(this Task task)
        {
        }

        public static void Forget<TResult>(this Task<TResult> task)
        {
        }

        /// <summary>
        /// A duration of -1 means no timeout, and an already completed task is returned as is. Zero
        /// faults the proxy at once even while the task is still running. Other negative values
        /// make the Timer constructor throw ArgumentOutOfRangeException.
        /// </summary>
        public static Task TimeoutAfter(this Task task, int duration, string exceptionMessage = null)
        {
            if (task.IsCompleted || (duration == -1))
                return task;

            // The proxy needs some type argument, but this overload returns it as a plain Task, so
            // its result is not visible to callers.
            var timeoutPromise = new TaskCompletionSource<VoidTypeStruct>();

            if (duration == 0)
            {
                timeoutPromise.SetException(exceptionMessage != null ? new TimeoutException(exceptionMessage) : new TimeoutException());
                return timeoutPromise.Task;
            }

            // A period of -1 makes the timer fire once, duration milliseconds after creation.
            var timer = new Timer(state => ((TaskCompletionSource<VoidTypeStruct>)state).TrySetException(exceptionMessage != null ? new TimeoutException(exceptionMessage) : new TimeoutException()), timeoutPromise, duration, -1);

            // The timer and the proxy travel as state. ExecuteSynchronously runs this on the
            // thread that completes the task, and TaskScheduler.Default keeps it off the caller's
            // scheduler.
            task.ContinueWith((antecedent, state) => {
                var tuple = (Tuple<Timer, TaskCompletionSource<VoidTypeStruct>>)state;
                tuple.Item1.Dispose();
                MarshalTaskResults(antecedent, tuple.Item2);
            }, Tuple.Create(timer, timeoutPromise), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

            return timeoutPromise.Task;
        }

        public static Task<TResult> TimeoutAfter<TResult>(this Task<TResult> task, int duration, string exceptionMessage = null)
        {
            if (task.IsCompleted || (duration == -1))
                return task;

            var timeoutPromise = new TaskCompletionSource<TResult>();

            if (duration == 0)
            {
                timeoutPromise.SetException(exceptionMessage != null ? new TimeoutException(exceptionMessage) : new TimeoutException());
                return timeoutPromise.Task;
            }

            var timer = new Timer(state => ((TaskCompletionSource<TResult>)state).TrySetException(exceptionMessage != null ? new TimeoutException(exceptionMessage) : new TimeoutException()), timeoutPromise, duration, -1);

            task.ContinueWith((antecedent, state) => {
                var tuple = (Tuple<Timer, TaskCompletionSource<TResult>>)state;
                tuple.Item1.Dispose();
                MarshalTaskResults(antecedent, tuple.Item2);
            }, Tuple.Create(timer, timeoutPromise), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

            return timeoutPromise.Task;
        }

        /// <summary>
        /// Runs only after source has finished, so its status is faulted, canceled or ran to
        /// completion; a non-generic source gives default(TResult).
        /// </summary>
        static void MarshalTaskResults<TResult>(Task source, TaskCompletionSource<TResult> proxy)
        {
            switch (source.Status)
            {
                case TaskStatus.Faulted:
                    // Passes the inner exceptions, so awaiting the proxy surfaces the original
                    // exception.
                    proxy.TrySetException(source.Exception.InnerExceptions);
                    break;

                case TaskStatus.Canceled:
                    proxy.TrySetCanceled();
                    break;

                case TaskStatus.RanToCompletion:
                    {
                        var task = source as Task<TResult>;
                        proxy.TrySetResult(task != null ? task.Result : default(TResult));

                        break;
                    }
            }
        }
    }
}
