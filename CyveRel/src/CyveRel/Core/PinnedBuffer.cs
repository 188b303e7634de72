/*
 * Owns a byte array pinned by a GCHandle so that native code can use a fixed address.
 * EnsureCapacity grows it, keeping the old contents, Dispose unpins it, and implicit conversions
 * expose the array or its pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace CyveRel.Core
{
    /// <summary>
    /// Being a struct, copies share the array and handle but not later updates, so grow and dispose
    /// one instance held in a single variable.
    /// </summary>
    public struct PinnedBuffer : IDisposable
    {
        private GCHandle _handle;

        public byte[] Data { get; private set; }

        public IntPtr DataPtr { get; private set; }

        /// <summary>
        /// Write-only indexer. The array can be read through Data or the byte[] conversion.
        /// </summary>
        public byte this[int index] { set { Data[index] = value; } }

        public int Length => Data == null ? 0 : Data.Length;

        /// <summary>
        /// Returns true when the current array already fits. Otherwise it allocates an array of
        /// exactly capacity bytes, re-pins it and returns false.
        /// </summary>
        public bool EnsureCapacity(int capacity)
        {
            //Is it required to create a buffer?
            if (Data == null || capacity > Data.Length)
            {
                //Create new buffer
                var data = new byte[capacity];
                if (_handle.IsAllocated)
                {
                    // Carries the old bytes over before the old pin is released. DataPtr changes,
                    // so earlier pointers are stale.
                    Buffer.BlockCopy(Data, 0, data, 0, Data.Length);
                    _handle.Free();
                }
                _handle = GCHandle.Alloc(data, GCHandleType.Pinned);
                Data = data;
                DataPtr = _handle.AddrOfPinnedObject();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Safe to call twice, because the second call finds no allocated handle.
        /// </summary>
        public void Dispose()
        {
            //Is the handle previously allocated?
            if (_handle.IsAllocated)
            {
                try
                {
                    //Release the buffer
                    _handle.Free();
                }
                catch
                {
                }
                DataPtr = IntPtr.Zero;
                Data = null;
            }
        }

        public static implicit operator byte[](PinnedBuffer pinnedBuffer) => pinnedBuffer.Data;

        public static implicit operator IntPtr(PinnedBuffer pinnedBuffer) => pinnedBuffer.DataPtr;

        /// <summary>
        /// The pointer is only valid while the buffer is pinned, that is, until Dispose or the next
        /// reallocation.
        /// </summary>
        public static unsafe implicit operator byte*(PinnedBuffer pinnedBuffer) => (byte*)pinnedBuffer.DataPtr;
    }
}
