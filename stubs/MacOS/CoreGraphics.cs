// Stand-in for the macOS SDK (CoreGraphics): geometry, the main display, and CGEvent, whose posting
// prints the event instead of moving a cursor or pressing a key.
using Foundation;
using MacOSStandIn;
using ObjCRuntime;

namespace CoreGraphics
{
    public struct CGPoint
    {
        public static readonly CGPoint Empty = default;

        public CGPoint(nfloat x, nfloat y)
        {
            X = x;
            Y = y;
        }

        public CGPoint(double x, double y) : this((nfloat)x, (nfloat)y) { }

        public nfloat X { get; set; }
        public nfloat Y { get; set; }

        public override string ToString() => $"({X:0.#}, {Y:0.#})";
    }

    public struct CGSize
    {
        public CGSize(nfloat width, nfloat height)
        {
            Width = width;
            Height = height;
        }

        public CGSize(double width, double height) : this((nfloat)width, (nfloat)height) { }

        public nfloat Width { get; set; }
        public nfloat Height { get; set; }
    }

    public struct CGRect
    {
        public CGRect(nfloat x, nfloat y, nfloat width, nfloat height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public CGRect(double x, double y, double width, double height) : this((nfloat)x, (nfloat)y, (nfloat)width, (nfloat)height) { }

        public nfloat X { get; set; }
        public nfloat Y { get; set; }
        public nfloat Width { get; set; }
        public nfloat Height { get; set; }
    }

    public static class CGDisplay
    {
        public static int MainDisplayID => Native.CGMainDisplayID();
    }

    public enum CGEventType : uint
    {
        Null = 0, LeftMouseDown = 1, LeftMouseUp = 2, RightMouseDown = 3, RightMouseUp = 4, MouseMoved = 5, LeftMouseDragged = 6,
        RightMouseDragged = 7, KeyDown = 10, KeyUp = 11, FlagsChanged = 12, ScrollWheel = 22, OtherMouseDown = 25, OtherMouseUp = 26,
        OtherMouseDragged = 27,
    }

    public enum CGMouseButton : uint { Left = 0, Right = 1, Center = 2 }

    public enum CGScrollEventUnit : uint { Pixel = 0, Line = 1 }

    public enum CGEventTapLocation : uint { HID = 0, Session = 1, AnnotatedSession = 2 }

    public enum CGEventSourceStateID : int { Private = -1, CombinedSession = 0, HidSystem = 1 }

    [Flags]
    public enum CGEventFlags : ulong
    {
        None = 0, AlphaShift = 0x10000, Shift = 0x20000, Control = 0x40000, Alternate = 0x80000, Command = 0x100000,
        NumericPad = 0x200000, Help = 0x400000, SecondaryFn = 0x800000, NonCoalesced = 0x100,
    }

    public class CGEventSource : NSObject
    {
        public CGEventSource(CGEventSourceStateID stateID) => StateID = stateID;
        public CGEventSourceStateID StateID { get; }
    }

    /// <summary>
    /// An input event. Post prints it (`[event] ...`) and keeps the cursor position that mouse events
    /// give, which a new event reads as its location.
    /// </summary>
    public class CGEvent : NSObject
    {
        private static CGPoint _cursor = new CGPoint(960, 540);
        private static readonly object _lock = new();
        private readonly string _kind;
        private readonly ushort _keyCode;
        private readonly int[] _scroll = Array.Empty<int>();

        public CGEvent(CGEventSource? source)
        {
            _kind = "null";
            Location = _cursor;
        }

        public CGEvent(CGEventSource? source, CGEventType mouseType, CGPoint mouseCursorPosition, CGMouseButton mouseButton)
        {
            Type = mouseType;
            Location = mouseCursorPosition;
            MouseButton = mouseButton;
            _kind = "mouse";
        }

        /// <summary>
        /// The units argument is ignored in this stub, so pixel and line scrolls print alike, while
        /// CoreGraphics scales line scrolls differently from pixel scrolls.
        /// </summary>
        public CGEvent(CGEventSource? source, CGScrollEventUnit units, params int[] wheel)
        {
            Type = CGEventType.ScrollWheel;
            Location = _cursor;
            _scroll = wheel;
            _kind = "scroll";
        }

        public CGEvent(CGEventSource? source, ushort virtualKey, bool keyDown)
        {
            Type = keyDown ? CGEventType.KeyDown : CGEventType.KeyUp;
            _keyCode = virtualKey;
            _kind = "key";
        }

        public CGEventType Type { get; }
        public CGMouseButton MouseButton { get; }
        public CGPoint Location { get; set; }
        public CGEventFlags Flags { get; set; }
        public long MouseEventClickState { get; set; }

        /// <summary>
        /// This stub only prints the event and, for mouse events, stores their location as the
        /// cursor for later events; the tap location is ignored. CoreGraphics delivers the event
        /// into the system's input stream instead.
        /// </summary>
        public static void Post(CGEvent evnt, CGEventTapLocation location)
        {
            string text;
            lock (_lock)
            {
                if (evnt._kind == "mouse")
                    _cursor = evnt.Location;
                text = evnt._kind switch
                {
                    "key" => $"[event] {evnt.Type} key {evnt._keyCode}{(evnt.Flags != CGEventFlags.None ? " flags " + evnt.Flags : string.Empty)}",
                    "scroll" => $"[event] ScrollWheel {string.Join(",", evnt._scroll)}",
                    _ => $"[event] {evnt.Type} at {evnt.Location}{(evnt.Type is CGEventType.OtherMouseDown or CGEventType.OtherMouseUp or CGEventType.OtherMouseDragged ? " button " + evnt.MouseButton : string.Empty)}{(evnt.MouseEventClickState > 1 ? " clicks " + evnt.MouseEventClickState : string.Empty)}",
                };
            }
            ConsoleHost.Print(text);
        }
    }
}
