/*
 * Keeps a reusable set of objects in a concurrent collection that is filled with a given number of
 * fresh instances at construction. Take hands out a pooled object or builds a new one when none is
 * left, and Add puts an object back.
 */
using System;
using System.Collections.Concurrent;

namespace CyveRel.Core
{
    public class ConcurrentPool<T>
    {
        private readonly IProducerConsumerCollection<T> _collection;
        private readonly Func<T> _factoryMethod;

        public ConcurrentPool(int capacity) :
            this(new ConcurrentBag<T>(), capacity)
        {
        }

        public ConcurrentPool(int capacity, Func<T> factoryMethod) :
            this(new ConcurrentBag<T>(), capacity, factoryMethod)
        {
        }

        /// <summary>
        /// The default factory uses Activator.CreateInstance, so T needs a public parameterless
        /// constructor.
        /// </summary>
        public ConcurrentPool(IProducerConsumerCollection<T> collection, int capacity) :
            this(collection, capacity, Activator.CreateInstance<T>)
        {
        }

        public ConcurrentPool(IProducerConsumerCollection<T> collection, int capacity, Func<T> factoryMethod)
        {
            // Zero is allowed and gives an empty pool whose first Take calls the factory.
            if (capacity < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity));
            }
            _collection = collection ?? throw new ArgumentNullException(nameof(collection));
            _factoryMethod = factoryMethod ?? throw new ArgumentNullException(nameof(factoryMethod));
            Initialize(capacity);
        }

        private void Initialize(int capacity)
        {
            for (int i = 0; i < capacity; i++)
            {
                _collection.TryAdd(_factoryMethod());
            }
        }

        /// <summary>
        /// Never waits: an empty pool makes a new object instead of blocking.
        /// </summary>
        public T Take() => _collection.TryTake(out T result) ? result : _factoryMethod();

        /// <summary>
        /// There is no upper bound, so the pool can grow past its starting capacity. The TryAdd
        /// result is not checked.
        /// </summary>
        public void Add(T item) => _collection.TryAdd(item);
    }
}
