// Stand-in for the macOS SDK (Foundation): NSObject and the value classes, which are backed by the
// native stand-in's CoreFoundation objects as on a Mac (toll-free), notifications, timers, the host
// name, Apple events and attributed strings.
using System.Net;
using System.Runtime.InteropServices;
using MacOSStandIn;
using ObjCRuntime;

namespace Foundation
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RegisterAttribute : Attribute
    {
        public RegisterAttribute() { }
        public RegisterAttribute(string name) => Name = name;
        public string? Name { get; }
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    public sealed class ExportAttribute : Attribute
    {
        public ExportAttribute(string selector) => Selector = selector;
        public string Selector { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class OutletAttribute : Attribute
    {
        public OutletAttribute() { }
        public OutletAttribute(string name) => Name = name;
        public string? Name { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ActionAttribute : Attribute
    {
        public ActionAttribute(string selector) => Selector = selector;
        public string Selector { get; }
    }

    public class NSObject : IDisposable
    {
        private static long _nextHandle = 0x10000;
        private NativeHandle _handle;

        public NSObject() => _handle = new IntPtr(Interlocked.Increment(ref _nextHandle));

        protected NSObject(NativeHandle handle) => _handle = handle == NativeHandle.Zero ? new IntPtr(Interlocked.Increment(ref _nextHandle)) : handle;

        /// <summary>
        /// For the value classes: a CoreFoundation object of the native stand-in; for the others, an
        /// identity.
        /// </summary>
        public virtual NativeHandle Handle
        {
            get => _handle;
            protected set => _handle = value;
        }

        internal virtual bool IsNative => false;

        /// <summary>
        /// A null value reaches the last arm here, where calling ToString on it throws a
        /// NullReferenceException, unlike the platform binding, which gives NSNull for null.
        /// </summary>
        public static NSObject FromObject(object? value)
        {
            return value switch
            {
                NSObject o => o,
                bool b => NSNumber.FromBoolean(b),
                string s => new NSString(s),
                int i => NSNumber.FromInt32(i),
                long l => NSNumber.FromInt64(l),
                float f => NSNumber.FromFloat(f),
                double d => NSNumber.FromDouble(d),
                _ => new NSString(value.ToString() ?? string.Empty),
            };
        }

        /// <summary>
        /// The managed class for a CoreFoundation object of the native stand-in.
        /// </summary>
        internal static NSObject? Wrap(IntPtr value, bool retain)
        {
            if (value == IntPtr.Zero)
                return null;
            if (retain)
                Native.CFRetain(value);
            return Native.CFGetTypeID(value) switch
            {
                Native.StringType => new NSString(value, true),
                Native.NumberType or Native.BooleanType => new NSNumber(value),
                Native.DictionaryType => new NSDictionary(value),
                Native.ArrayType => new NSArray(value),
                Native.DataType => new NSData(value),
                _ => new NSObject(value),
            };
        }

        public virtual void AwakeFromNib() { }

        public void BeginInvokeOnMainThread(Action action) => MainLoop.Post(action);

        public void InvokeOnMainThread(Action action) => MainLoop.Send(action);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) { }

        public override string ToString() => GetType().Name;
    }

    public class NSException : NSObject
    {
        public NSException(string name, string reason) { Name = name; Reason = reason; }
        public string Name { get; }
        public string Reason { get; }
        public string Description => Name + ": " + Reason;
    }

    public class NSError : NSObject
    {
        public NSError(string domain, long code, string description) { Domain = domain; Code = code; LocalizedDescription = description; }
        public string Domain { get; }
        public long Code { get; }
        public string LocalizedDescription { get; }
        public override string ToString() => LocalizedDescription;
    }

    /// <summary>
    /// A value class: owns one reference to its CoreFoundation object.
    /// </summary>
    public abstract class NSNativeObject : NSObject
    {
        private IntPtr _native;

        protected NSNativeObject(IntPtr native) : base(native) => _native = native;

        internal override bool IsNative => true;

        protected override void Dispose(bool disposing)
        {
            var native = Interlocked.Exchange(ref _native, IntPtr.Zero);
            if (native != IntPtr.Zero)
                Native.CFRelease(native);
        }

        ~NSNativeObject() => Dispose(false);
    }

    public enum NSStringEncoding : ulong { ASCIIStringEncoding = 1, UTF8 = 4, Unicode = 10 }

    public class NSString : NSNativeObject
    {
        private readonly string _value;

        public NSString(string value) : base(Native.CFStringCreateWithCString(IntPtr.Zero, value, 0x08000100)) => _value = value;

        internal NSString(IntPtr native, bool owned) : base(native) => _value = Native.GetString(native) ?? string.Empty;

        public int Length => _value.Length;

        public static explicit operator NSString(string value) => new NSString(value);
        public static explicit operator string(NSString value) => value._value;

        public static NSString? FromData(NSData data, NSStringEncoding encoding)
        {
            var bytes = data.ToArray();
            return new NSString(encoding == NSStringEncoding.Unicode ? System.Text.Encoding.Unicode.GetString(bytes) : System.Text.Encoding.UTF8.GetString(bytes));
        }

        public NSString ResolveSymlinksInPath()
        {
            var info = new FileInfo(_value);
            var target = info.Exists || Directory.Exists(_value) ? info.ResolveLinkTarget(true)?.FullName : null;
            return new NSString(target ?? _value);
        }

        public override bool Equals(object? obj) => obj is NSString other && other._value == _value;
        public override int GetHashCode() => _value.GetHashCode();
        public override string ToString() => _value;
    }

    public class NSNumber : NSNativeObject
    {
        private readonly double _value;

        /// <summary>
        /// Every number is stored as a double in this stub, so a long beyond 2^53 loses precision,
        /// for example 9007199254740993 comes back as 9007199254740992. Int32Value also truncates
        /// the stored double, while a Foundation number keeps its integer type.
        /// </summary>
        private NSNumber(double value) : base(Native.CFNumberCreate(IntPtr.Zero, 13, ref value)) => _value = value;

        internal NSNumber(IntPtr native) : base(native)
        {
            Native.CFNumberGetValue(native, 13, out _value);
        }

        public static NSNumber FromBoolean(bool value) => new NSNumber(value ? 1.0 : 0.0);
        public static NSNumber FromInt32(int value) => new NSNumber((double)value);
        public static NSNumber FromInt64(long value) => new NSNumber((double)value);
        public static NSNumber FromFloat(float value) => new NSNumber((double)value);
        public static NSNumber FromDouble(double value) => new NSNumber(value);

        public int Int32Value => (int)_value;
        public double DoubleValue => _value;
        public bool BoolValue => _value != 0;

        public override bool Equals(object? obj) => obj is NSNumber other && other._value == _value;
        public override int GetHashCode() => _value.GetHashCode();
        public override string ToString() => _value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public class NSData : NSNativeObject
    {
        internal NSData(IntPtr native) : base(native) { }

        public static NSData FromString(string value, NSStringEncoding encoding)
        {
            var bytes = encoding == NSStringEncoding.Unicode ? System.Text.Encoding.Unicode.GetBytes(value) : System.Text.Encoding.UTF8.GetBytes(value);
            return FromArray(bytes);
        }

        public static NSData FromArray(byte[] bytes) => new NSData(Native.CFDataCreate(IntPtr.Zero, bytes, bytes.Length));

        public nuint Length => (nuint)Native.CFDataGetLength(Handle);

        public byte[] ToArray()
        {
            var bytes = new byte[(int)Length];
            Marshal.Copy(Native.CFDataGetBytePtr(Handle), bytes, 0, bytes.Length);
            return bytes;
        }
    }

    public class NSArray : NSNativeObject
    {
        internal NSArray(IntPtr native) : base(native) { }

        public static NSArray FromObjects(params NSObject[] items)
        {
            return new NSArray(Native.CFArrayCreate(IntPtr.Zero, items.Select(i => (IntPtr)i.Handle).ToArray(), items.Length, IntPtr.Zero));
        }

        public nuint Count => (nuint)Native.CFArrayGetCount(Handle);

        public NSObject? this[nuint index] => Wrap(Native.CFArrayGetValueAtIndex(Handle, (int)index), retain: true);
    }

    /// <summary>
    /// Holds its entries; entries whose key and value are CoreFoundation values also make up the
    /// native dictionary that Handle hands to native code.
    /// </summary>
    public class NSDictionary : NSObject
    {
        private readonly List<KeyValuePair<NSObject, NSObject>> _entries = new();
        private IntPtr _native;

        public NSDictionary() { }

        public NSDictionary(NSObject key, NSObject value, params NSObject[] keysAndValues)
        {
            _entries.Add(new(key, value));
            for (var i = 0; i + 1 < keysAndValues.Length; i += 2)
                _entries.Add(new(keysAndValues[i], keysAndValues[i + 1]));
        }

        internal NSDictionary(IntPtr native) : base(native)
        {
            _native = native;
            var count = (int)Native.CFDictionaryGetCount(native);
            var keys = new IntPtr[count];
            var values = new IntPtr[count];
            Native.CFDictionaryGetKeysAndValues(native, keys, values);
            for (var i = 0; i < count; i++)
                _entries.Add(new(Wrap(keys[i], true)!, Wrap(values[i], true)!));
        }

        public static NSDictionary FromObjectAndKey(NSObject value, NSObject key) => new NSDictionary(key, value);

        public override NativeHandle Handle
        {
            get
            {
                if (_native == IntPtr.Zero)
                {
                    var native = _entries.Where(e => e.Key.IsNative && e.Value.IsNative).ToArray();
                    _native = Native.CFDictionaryCreate(IntPtr.Zero, native.Select(e => (IntPtr)e.Key.Handle).ToArray(), native.Select(e => (IntPtr)e.Value.Handle).ToArray(), native.Length, IntPtr.Zero, IntPtr.Zero);
                }
                return _native;
            }
        }

        internal override bool IsNative => true;

        public nuint Count => (nuint)_entries.Count;

        public IEnumerable<NSObject> Keys => _entries.Select(e => e.Key);

        public NSObject? ObjectForKey(NSObject key) => _entries.FirstOrDefault(e => e.Key.Equals(key) || e.Key == key).Value;

        public NSObject? this[NSObject key] => ObjectForKey(key);

        protected override void Dispose(bool disposing)
        {
            var native = Interlocked.Exchange(ref _native, IntPtr.Zero);
            if (native != IntPtr.Zero)
                Native.CFRelease(native);
        }
    }

    public class NSUrl : NSObject
    {
        private readonly Uri? _uri;

        public NSUrl(string url)
        {
            AbsoluteString = url;
            Uri.TryCreate(url, UriKind.Absolute, out _uri);
        }

        public static NSUrl FromFilename(string path) => new NSUrl(new Uri(System.IO.Path.GetFullPath(path)).AbsoluteUri);

        public string AbsoluteString { get; }

        public string? Path => _uri is null ? null : _uri.IsFile ? _uri.LocalPath : _uri.AbsolutePath;

        public string? LastPathComponent => Path is null ? null : System.IO.Path.GetFileName(Path.TrimEnd('/'));

        public override string ToString() => AbsoluteString;
    }

    public struct NSRange
    {
        public nint Location;
        public nint Length;

        public NSRange(nint start, nint length)
        {
            Location = start;
            Length = length;
        }
    }

    public class NSTimer : NSObject
    {
        private readonly Timer _timer;

        private NSTimer(TimeSpan interval, Action<NSTimer> action, bool repeats)
        {
            _timer = new Timer(_ => MainLoop.Post(() => action(this)), null, interval, repeats ? interval : Timeout.InfiniteTimeSpan);
        }

        public static NSTimer CreateRepeatingScheduledTimer(TimeSpan interval, Action<NSTimer> action) => new NSTimer(interval, action, true);

        /// <summary>
        /// Stops the timer; as on macOS, the run loop keeps a scheduled timer until then, whether or not it is disposed.
        /// </summary>
        public void Invalidate() => _timer.Dispose();
    }

    public class NSHost : NSObject
    {
        public static NSHost Current { get; } = new NSHost();

        public string LocalizedName => Dns.GetHostName();
    }

    public class NSNotification : NSObject
    {
        public NSNotification(NSString name, NSObject? obj)
        {
            Name = name;
            Object = obj;
        }

        public NSString Name { get; }
        public NSObject? Object { get; }
    }

    public class NSNotificationCenter : NSObject
    {
        private readonly List<(NSString Name, Action<NSNotification> Action, NSObject Token)> _observers = new();

        public static NSNotificationCenter DefaultCenter { get; } = new NSNotificationCenter();

        /// <summary>
        /// The fromObject argument is ignored here, so an observer receives this name from every
        /// sender, unlike Foundation, which delivers only notifications posted by that object.
        /// </summary>
        public NSObject AddObserver(NSString name, Action<NSNotification> action, NSObject? fromObject = null)
        {
            var token = new NSObject();
            lock (_observers)
                _observers.Add((name, action, token));
            return token;
        }

        public void RemoveObserver(NSObject observer)
        {
            lock (_observers)
                _observers.RemoveAll(o => o.Token == observer);
        }

        /// <summary>
        /// Observers run on the main loop, as AppKit's notifications arrive on the main thread.
        /// </summary>
        public void PostNotificationName(string name, NSObject? obj)
        {
            // This method returns before any observer has run, because each call is only queued on
            // the main loop. Foundation's center calls its observers before posting returns.
            List<Action<NSNotification>> actions;
            lock (_observers)
                actions = _observers.Where(o => (string)o.Name == name).Select(o => o.Action).ToList();
            var notification = new NSNotification(new NSString(name), obj);
            foreach (var action in actions)
                MainLoop.Post(() => action(notification));
        }
    }

    public enum AEEventClass : uint { AppleEvent = 0x61657674 }

    public enum AEEventID : uint { QuitApplication = 0x71756974, OpenApplication = 0x6f617070 }

    public class NSAppleEventDescriptor : NSObject { }

    /// <summary>
    /// Keeps the handlers; the console host's `quit` line sends the quit Apple event.
    /// </summary>
    public class NSAppleEventManager : NSObject
    {
        private readonly Dictionary<(AEEventClass, AEEventID), (NSObject Target, ObjCRuntime.Selector Selector)> _handlers = new();

        public static NSAppleEventManager SharedAppleEventManager { get; } = new NSAppleEventManager();

        public void SetEventHandler(NSObject handler, ObjCRuntime.Selector selector, AEEventClass eventClass, AEEventID eventID)
        {
            _handlers[(eventClass, eventID)] = (handler, selector);
        }

        internal bool Send(AEEventClass eventClass, AEEventID eventID)
        {
            if (!_handlers.TryGetValue((eventClass, eventID), out var handler))
                return false;
            var method = handler.Target.GetType().GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                .FirstOrDefault(m => m.GetCustomAttributes(typeof(ExportAttribute), true).OfType<ExportAttribute>().Any(a => a.Selector == handler.Selector.Name));
            method?.Invoke(handler.Target, new object[] { new NSAppleEventDescriptor() });
            return method is not null;
        }
    }

    public class NSAttributedString : NSObject
    {
        public NSAttributedString(string value) => Value = value;

        public NSAttributedString(string value, AppKit.NSStringAttributes attributes) : this(value) => Attributes = attributes;

        public string Value { get; protected set; }

        public AppKit.NSStringAttributes? Attributes { get; }

        public override string ToString() => Value;
    }

    public class NSMutableAttributedString : NSAttributedString
    {
        public NSMutableAttributedString(string value) : base(value) { }

        public NSDictionary? RangeAttributes { get; private set; }

        /// <summary>
        /// The range is ignored in this stub and each call replaces the attributes of the previous
        /// call, unlike Foundation, which applies the attributes to that range only.
        /// </summary>
        public void SetAttributes(NSDictionary attributes, NSRange range) => RangeAttributes = attributes;
    }
}
