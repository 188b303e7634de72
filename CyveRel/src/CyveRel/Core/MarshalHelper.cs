using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace CyveRel.Core
{
    public static partial class MarshalHelper
    {
        private static readonly PtrToStructureNativeDelegate _ptrToStructureNative;
        private static readonly StructureToPtrNativeDelegate _structureToPtrNative;

        /// <summary>
        /// Binds internal SafeBuffer methods by reflection; where they are absent the delegates
        /// stay null.
        /// </summary>
        static MarshalHelper()
        {
            Type type = typeof(SafeBuffer);
            MethodInfo methodInfo = type.GetMethod("PtrToStructureNative", BindingFlags.Static | BindingFlags.NonPublic);
            _ptrToStructureNative = methodInfo?.CreateDelegate<PtrToStructureNativeDelegate>();
            methodInfo = type.GetMethod("StructureToPtrNative", BindingFlags.Static | BindingFlags.NonPublic);
            _structureToPtrNative = methodInfo?.CreateDelegate<StructureToPtrNativeDelegate>();
        }

        public static int SizeOf<T>() => SizeOfHelper<T>.Size;

        /// <summary>
        /// The size is worked out once per type and cached by the static constructor.
        /// </summary>
        private static class SizeOfHelper<T>
        {
            static SizeOfHelper()
            {
                Type type = typeof(T);
                if (type.IsEnum)
                {
                    Size = Marshal.SizeOf(Enum.GetUnderlyingType(type));
                }
                else if (type.IsGenericType)
                {
                    // Marshal.SizeOf takes no generic type. A generic struct is sized by its layout,
                    // padding included: a pair of int and object on 64-bit gives 16. Other generic
                    // types are sized as the sum of their arguments, references counting as a pointer.
                    Size = type.IsValueType ? System.Runtime.CompilerServices.Unsafe.SizeOf<T>()
                        : type.GetGenericArguments().Sum(t => t.IsValueType ? Marshal.SizeOf(t) : Marshal.SizeOf<IntPtr>());
                }
                else
                {
                    Size = Marshal.SizeOf<T>();
                }
            }

            public static int Size { get; }
        }
    }
}
