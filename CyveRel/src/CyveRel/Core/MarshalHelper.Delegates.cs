using System;
using System.Runtime.InteropServices;

namespace CyveRel.Core
{
    public static partial class MarshalHelper
    {
        /// <summary>
        /// Shape of SafeBuffer's internal PtrToStructureNative, where a runtime has it.
        /// </summary>
        private unsafe delegate void PtrToStructureNativeDelegate(byte* ptr, TypedReference structure, uint sizeofT);

        /// <summary>
        /// Shape of SafeBuffer's internal StructureToPtrNative, where a runtime has it.
        /// </summary>
        private unsafe delegate void StructureToPtrNativeDelegate(TypedReference structure, byte* ptr, uint sizeofT);
    }
}
