/*
 * Binds a few CoreFoundation C functions through P/Invoke and reads the kCFBooleanTrue constant
 * from the same library, which is opened with dlopen.
 */
using System.Runtime.InteropServices;
using ObjCRuntime;

namespace CyveRel.Streamer;

/// <summary>
/// https://developer.apple.com/documentation/corefoundation
/// </summary>
public static class CoreFoundation
{
    private const string CoreFoundationLibrary = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    /// <summary>
    /// Static initializers run in textual order, so this handle must be declared before
    /// kCFBooleanTrue, which reads through it.
    /// </summary>
    private static readonly nint CoreFoundationHandle = Dlfcn.dlopen(CoreFoundationLibrary, 0);

    /// <summary>
    /// Holds the CFBoolean reference stored at the exported symbol, not a managed bool;
    /// CFBooleanGetValue turns such a reference into true or false.
    /// </summary>
    public static nint kCFBooleanTrue { get; } = Dlfcn.GetIntPtr(CoreFoundationHandle, "kCFBooleanTrue");

    [DllImport(CoreFoundationLibrary)]
    public static extern nint CFArrayGetValueAtIndex(nint theArray, int index);

    [DllImport(CoreFoundationLibrary)]
    public static extern int CFArrayGetCount(nint theArray);

    [DllImport(CoreFoundationLibrary)]
    public static extern void CFRelease(nint obj);

    [DllImport(CoreFoundationLibrary)]
    public static extern nint CFDictionaryCreate(nint allocator, nint keys, nint values, int numValues, nint keyCallbacks, nint valueCallbacks);

    [DllImport(CoreFoundationLibrary)]
    public static extern nint CFDictionaryGetValue(nint dict, nint key);

    /// <summary>
    /// I1 marshals the native one-byte Boolean result.
    /// </summary>
    [DllImport(CoreFoundationLibrary)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool CFBooleanGetValue(nint boolean);
}
