using System.Threading.Tasks;

namespace System
{
    /// <summary>
    /// The lazily created value is a task, so callers await it rather than block on it.
    /// </summary>
    public class AsyncLazy<T> : Lazy<Task<T>>
    {
        public AsyncLazy(Func<Task<T>> taskFactory) : base(taskFactory)
        {
        }
    }
}
