/*
 * Grows an array passed by reference so it holds at least a given number of elements, and tells
 * the caller whether the existing array was kept.
 */
using System;

namespace CyveRel.Core
{
    public static class ArrayHelper
    {
        public static bool EnsureCapacity<T>(ref T[] array, int size)
        {
            return EnsureCapacity(ref array, size, true);
        }

        /// <summary>
        /// Returns true only when the current array is already long enough and is left as is.
        /// Otherwise a new array of exactly size replaces it and false is returned, including for
        /// null, where preserveData plays no part. With length 4, size 10 and preserveData set,
        /// elements 0 to 3 are copied into the new array of 10.
        /// </summary>
        public static bool EnsureCapacity<T>(ref T[] array, int size, bool preserveData)
        {
            if (array == null)
            {
                array = new T[size];
                return false;
            }

            var length = array.Length;

            if (length >= size)
                return true;

            if (preserveData)
            {
                var newArray = new T[size];

                Array.Copy(array, newArray, length);

                array = newArray;
            }
            else
            {
                array = new T[size];
            }

            return false;
        }
    }
}
