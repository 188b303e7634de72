/*
 * Creates a delegate from a MethodInfo and returns it typed as T; CreateDelegate throws when T
 * does not fit the method.
 */
using System.Reflection;

namespace System
{
    public static class MethodInfoExtensions
    {
        public static T CreateDelegate<T>(this MethodInfo methodInfo)
        {
            return (T)(object)methodInfo.CreateDelegate(typeof(T));
        }
    }
}
