// Stand-in for the macOS SDK (ObjCRuntime): native handles, the exception hooks, selectors, dlopen and
// blocks, and the DllImport resolver that sends the streamer's /System/Library P/Invokes to
// native/libcyverel_macos.so.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Foundation;

namespace ObjCRuntime
{
    /// <summary>
    /// Supplies the runtime types of the macOS bindings over a Linux native library: handles,
    /// exception-marshalling events raised only through RaiseManagedException, selectors as bare
    /// names, dlopen and dlsym over NativeLibrary, and blocks as a managed table from an allocated
    /// address to the target delegate. At module load, Native installs its resolver on every
    /// assembly, loaded now or later, that references this one, so their framework and libc imports
    /// load libcyverel_macos.so from beside this assembly.
    /// </summary>
    public readonly struct NativeHandle : IEquatable<NativeHandle>
    {
        public static readonly NativeHandle Zero = default;

        public NativeHandle(IntPtr handle) => Handle = handle;

        public IntPtr Handle { get; }

        public static implicit operator IntPtr(NativeHandle value) => value.Handle;
        public static implicit operator NativeHandle(IntPtr value) => new NativeHandle(value);
        public static bool operator ==(NativeHandle left, NativeHandle right) => left.Handle == right.Handle;
        public static bool operator !=(NativeHandle left, NativeHandle right) => left.Handle != right.Handle;
        public bool Equals(NativeHandle other) => Handle == other.Handle;
        public override bool Equals(object? obj) => obj is NativeHandle other && Equals(other);
        public override int GetHashCode() => Handle.GetHashCode();
        public override string ToString() => "0x" + Handle.ToString("x");
    }

    public enum MarshalManagedExceptionMode { Default, UnwindNativeCode, ThrowObjectiveCException, Abort, Disable }

    public enum MarshalObjectiveCExceptionMode { Default, UnwindManagedCode, ThrowManagedException, Abort, Disable }

    public class MarshalManagedExceptionEventArgs : EventArgs
    {
        public MarshalManagedExceptionEventArgs(Exception exception) => Exception = exception;
        public Exception Exception { get; }
        public MarshalManagedExceptionMode ExceptionMode { get; set; }
    }

    public class MarshalObjectiveCExceptionEventArgs : EventArgs
    {
        public MarshalObjectiveCExceptionEventArgs(NSException exception) => Exception = exception;
        public NSException Exception { get; }
        public MarshalObjectiveCExceptionMode ExceptionMode { get; set; }
    }

    public static class Runtime
    {
        /// <summary>
        /// Raised when a managed exception would cross into native code: here, when an action, a
        /// main-loop callback or a dispatch block throws.
        /// </summary>
        public static event EventHandler<MarshalManagedExceptionEventArgs>? MarshalManagedException;

        /// <summary>
        /// No Objective-C code runs here, so nothing raises it.
        /// </summary>
        public static event EventHandler<MarshalObjectiveCExceptionEventArgs>? MarshalObjectiveCException;

        /// <summary>
        /// Wraps a CoreFoundation object of the native stand-in as the managed class its type names.
        /// </summary>
        public static T? GetNSObject<T>(IntPtr handle) where T : NSObject => NSObject.Wrap(handle, retain: true) as T;

        internal static bool RaiseManagedException(Exception exception)
        {
            var handler = MarshalManagedException;
            if (handler is null)
                return false;
            handler(null, new MarshalManagedExceptionEventArgs(exception));
            _ = MarshalObjectiveCException;
            return true;
        }
    }

    public class Selector
    {
        public Selector(string name) => Name = name;
        public string Name { get; }
    }

    public static class Dlfcn
    {
        /// <summary>
        /// A system framework path opens the native stand-in; anything else opens as it is.
        /// </summary>
        public static IntPtr dlopen(string path, int mode)
        {
            // The mode argument is ignored here, while the real Dlfcn.dlopen hands it to the
            // native dlopen.
            if (path.StartsWith("/System/Library/", StringComparison.Ordinal))
                return NativeLibrary.Load(Native.LibraryPath);
            return NativeLibrary.TryLoad(path, out var handle) ? handle : IntPtr.Zero;
        }

        /// <summary>
        /// Closes nothing and always returns 0, where the real Dlfcn.dlclose calls the native
        /// dlclose and returns its result.
        /// </summary>
        public static int dlclose(IntPtr handle) => 0;

        /// <summary>
        /// The pointer stored in the exported variable, as dlsym and a dereference give it.
        /// </summary>
        public static IntPtr GetIntPtr(IntPtr handle, string symbol)
        {
            return NativeLibrary.TryGetExport(handle, symbol, out var address) ? Marshal.ReadIntPtr(address) : IntPtr.Zero;
        }

        public static NSString? GetStringConstant(IntPtr handle, string symbol)
        {
            var value = GetIntPtr(handle, symbol);
            return value == IntPtr.Zero ? null : (NSString?)NSObject.Wrap(value, retain: true);
        }
    }

    /// <summary>
    /// A block handed to native code: the trampoline and the delegate it calls. The native stand-in
    /// keeps no block, so only GetTarget on the literal's own address is served.
    /// </summary>
    public struct BlockLiteral : IDisposable
    {
        private static readonly Dictionary<IntPtr, Delegate> _targets = new();
        private IntPtr _id;

        [Obsolete("Use the function-pointer constructor in new code.")]
        public void SetupBlock(Delegate trampoline, Delegate target)
        {
            // The trampoline is ignored and no native block is built: the one-byte allocation only
            // gives the literal an address to key its target by, whereas the real SetupBlock fills
            // the literal as a native block whose invoke is the trampoline.
            _id = Marshal.AllocHGlobal(1);
            lock (_targets)
                _targets[_id] = target;
        }

        public static T? GetTarget<T>(IntPtr block) where T : Delegate
        {
            lock (_targets)
                return _targets.TryGetValue(block, out var target) ? target as T : null;
        }

        public void Dispose()
        {
            if (_id == IntPtr.Zero)
                return;
            lock (_targets)
                _targets.Remove(_id);
            Marshal.FreeHGlobal(_id);
            _id = IntPtr.Zero;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type delegateType) => DelegateType = delegateType;
        public Type DelegateType { get; }
    }

    /// <summary>
    /// The native half of the stand-in (native/macos.c) and the resolver that maps the streamer's
    /// framework paths (and libc's sysctlbyname) onto it.
    /// </summary>
    internal static class Native
    {
        private const string Library = "libcyverel_macos";

        internal static string LibraryPath => Path.Combine(Path.GetDirectoryName(typeof(Native).Assembly.Location)!, "libcyverel_macos.so");

        [ModuleInitializer]
        internal static void InstallResolver()
        {
            var self = typeof(Native).Assembly.GetName().Name;
            void Install(Assembly assembly)
            {
                if (assembly.GetReferencedAssemblies().All(name => name.Name != self))
                    return;
                try
                {
                    NativeLibrary.SetDllImportResolver(assembly, Resolve);
                }
                catch (InvalidOperationException)
                {
                    // The assembly has its own resolver already.
                }
            }
            AppDomain.CurrentDomain.AssemblyLoad += (sender, e) => Install(e.LoadedAssembly);
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                Install(assembly);
        }

        private static IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? searchPath)
        {
            if (name.StartsWith("/System/Library/", StringComparison.Ordinal) || name == "libc")
                return NativeLibrary.Load(LibraryPath);
            return IntPtr.Zero;
        }

        [DllImport(Library)] internal static extern IntPtr CFRetain(IntPtr value);
        [DllImport(Library)] internal static extern void CFRelease(IntPtr value);
        [DllImport(Library)] internal static extern long CFGetTypeID(IntPtr value);
        [DllImport(Library)] internal static extern IntPtr CFStringCreateWithCString(IntPtr allocator, [MarshalAs(UnmanagedType.LPUTF8Str)] string text, uint encoding);
        [DllImport(Library)] internal static extern IntPtr CFStringGetCStringPtr(IntPtr value, uint encoding);
        [DllImport(Library)] internal static extern IntPtr CFNumberCreate(IntPtr allocator, long type, ref double value);
        [DllImport(Library)] internal static extern bool CFNumberGetValue(IntPtr value, long type, out double result);
        [DllImport(Library)] internal static extern IntPtr CFArrayCreate(IntPtr allocator, IntPtr[] values, long count, IntPtr callbacks);
        [DllImport(Library)] internal static extern int CFArrayGetCount(IntPtr value);
        [DllImport(Library)] internal static extern IntPtr CFArrayGetValueAtIndex(IntPtr value, int index);
        [DllImport(Library)] internal static extern IntPtr CFDictionaryCreate(IntPtr allocator, IntPtr[] keys, IntPtr[] values, int count, IntPtr keyCallbacks, IntPtr valueCallbacks);
        [DllImport(Library)] internal static extern IntPtr CFDictionaryGetValue(IntPtr dictionary, IntPtr key);
        [DllImport(Library)] internal static extern long CFDictionaryGetCount(IntPtr dictionary);
        [DllImport(Library)] internal static extern void CFDictionaryGetKeysAndValues(IntPtr dictionary, IntPtr[] keys, IntPtr[] values);
        [DllImport(Library)] internal static extern IntPtr CFDataCreate(IntPtr allocator, byte[] bytes, long length);
        [DllImport(Library)] internal static extern IntPtr CFDataGetBytePtr(IntPtr value);
        [DllImport(Library)] internal static extern long CFDataGetLength(IntPtr value);
        [DllImport(Library)] internal static extern int CGMainDisplayID();
        [DllImport(Library)] internal static extern int CGGetActiveDisplayList(int max, int[]? list, out int count);
        [DllImport(Library)] internal static extern int cyverel_display_size(int id, out int width, out int height);
        [DllImport(Library)] internal static extern int cyverel_display_add([MarshalAs(UnmanagedType.LPUTF8Str)] string name, int width, int height, double refresh);
        [DllImport(Library)] internal static extern void cyverel_display_remove(int id);
        [DllImport(Library)] internal static extern int cyverel_microphone_authorized();
        [DllImport(Library)] internal static extern int cyverel_default_audio_device(int input);
        [DllImport(Library)] internal static extern IntPtr cyverel_sample_buffer_create(int notSync);

        internal const long StringType = 7, NumberType = 22, BooleanType = 21, ArrayType = 19, DictionaryType = 18, DataType = 20;

        internal static string? GetString(IntPtr value)
        {
            return value == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(CFStringGetCStringPtr(value, 0x08000100));
        }
    }
}
