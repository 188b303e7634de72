using System;
using System.Collections;
using System.Collections.Generic;

namespace CyveRel.Core
{
    /// <summary>
    /// An unordered collection safe for use from several threads; enumeration walks a snapshot, so
    /// items may be added or removed while it runs.
    /// </summary>
    public class ConcurrentCollection<T> : IEnumerable<T>
    {
        private readonly List<T> _items = new List<T>();

        public void Add(T item)
        {
            lock (_items)
                _items.Add(item);
        }

        /// <summary>
        /// Returns false when the item was not in the collection.
        /// </summary>
        public bool Remove(T item)
        {
            lock (_items)
                return _items.Remove(item);
        }

        public void Clear()
        {
            lock (_items)
                _items.Clear();
        }

        public IEnumerator<T> GetEnumerator()
        {
            T[] snapshot;
            lock (_items)
                snapshot = _items.ToArray();
            return ((IEnumerable<T>)snapshot).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
