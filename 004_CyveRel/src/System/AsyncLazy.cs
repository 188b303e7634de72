using System.Threading.Tasks;

namespace System
{
    /// <summary>
    /// Adds no members; the lazily created value is a task, so callers await it rather than block
    /// on it.
    /// </summary>
    public class AsyncLazy<T> : Lazy<Task<T>>
    {
    }
}
