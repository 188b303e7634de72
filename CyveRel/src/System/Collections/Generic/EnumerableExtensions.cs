/*
 * Adds a ForEach extension that rejects a null source or action, then calls the action on each
 * element in enumeration order; an exception from the action ends the loop.
 */
namespace System.Collections.Generic
{
    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            if (source == null)
                throw new ArgumentNullException("source");

            if (action == null)
                throw new ArgumentNullException("action");

            foreach (var val in source)
                action(val);
        }
    }
}
