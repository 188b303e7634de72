/*
 * Declares a delegate for native callbacks that use the C calling convention; it gets severity,
 * type flags, callback data by reference, and user data, and returns a bool.
 */
using System;
using System.Runtime.InteropServices;

namespace Xenko.OpenXR
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool xrDebugUtilsMessengerCallback(
        DebugUtilsMessageSeverityFlags severity,
        DebugUtilsMessageTypeFlags types,
        ref DebugUtilsMessengerCallbackData callbackData,
        IntPtr userData);
}
