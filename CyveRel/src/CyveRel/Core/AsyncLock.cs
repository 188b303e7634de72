/*
 * Provides mutual exclusion usable from both blocking and async code, built on a SemaphoreSlim
 * with one free slot. Lock and LockAsync take the slot and return a disposable releaser whose
 * Dispose gives the slot back, so callers wrap the critical section in a using block. Disposing
 * the AsyncLock itself disposes the semaphore.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CyveRel.Core
{
    public class AsyncLock : IDisposable
    {
        private readonly SemaphoreSlim _semaphore;
        private readonly Task<IDisposable> _releaser;
        
        public AsyncLock()
        {
            this._semaphore = new SemaphoreSlim(initialCount: 1);
            // The releaser is built once and cached as an already completed task, so uncontended
            // acquisitions return it without allocating.
            this._releaser = Task.FromResult<IDisposable>(new Releaser(@lock: this));
        }
        
        /// <summary>
        /// CurrentCount drops from 1 to 0 while the slot is held, so any other value means locked.
        /// </summary>
        public bool IsLocked => this._semaphore.CurrentCount != 1;
        
        public IDisposable Lock()
        {
            this._semaphore.Wait();
            return this._releaser.Result;
        }
        
        public Task<IDisposable> LockAsync()
        {
            Task task = this._semaphore.WaitAsync();

            // When the wait finished synchronously, the cached releaser task is returned;
            // otherwise a continuation creates a releaser once the slot is granted.
            if (task.IsCompleted)
                return this._releaser;

            return task.ContinueWith<IDisposable>(
                continuationFunction: (t, state) => new Releaser(@lock: (AsyncLock) state),
                state: this,
                cancellationToken: CancellationToken.None,
                continuationOptions: TaskContinuationOptions.ExecuteSynchronously,
                scheduler: TaskScheduler.Default
            );
        }
        
        public void Dispose() 
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                this._semaphore.Dispose();
        }
        
        private struct Releaser : IDisposable
        {
            private readonly AsyncLock _asyncLock;
            
            public Releaser(AsyncLock @lock)
            {
                this._asyncLock = @lock;
            }
            
            public void Dispose()
            {
                // A default Releaser has no lock, so disposing it does nothing.
                if (this._asyncLock != null)
                {
                    // Exceptions from Release, for example on a disposed semaphore, are swallowed
                    // so disposing the releaser never throws.
                    try {this._asyncLock._semaphore.Release();}
                    catch {}
                }
            }
        }
    }
}
