/*
 * Turns relative mouse samples into synthetic CoreGraphics mouse events posted at the HID tap.
 * Each Update call reads the current cursor location and adds the sample's X/Y delta. It then
 * posts button-up events for buttons released since the last sample, then down, drag or move
 * events, then any scroll. _previousMouseState carries the last sample between calls so these
 * transitions can be detected, and _stopwatch with _clickCount gives the left button its
 * double-click count. Initialize should run before Update so the system double-click interval
 * replaces the 0.5 s default.
 */
using System;
using System.Diagnostics;
using AppKit;
using CoreGraphics;
using CyveRel.Interfaces;
using CyveRel.Streamer.Bindings;

namespace CyveRel.Streamer
{
    public static class MouseInputHelper
    {
        /// <summary>
        /// Reused for every plain move so no event object is created per move; only its Location is
        /// changed before posting.
        /// </summary>
        private static readonly CGEvent _mouseMoveEvent = new CGEvent(null, CGEventType.MouseMoved, CGPoint.Empty, CGMouseButton.Left);
        private static readonly Stopwatch _stopwatch = Stopwatch.StartNew();
        private static TimeSpan _doubleClickTimeSpan = TimeSpan.FromSeconds(0.5);
        /// <summary>
        /// Starts inactive, so an inactive first sample goes straight to the scroll-only path.
        /// </summary>
        private static RawMouseState _previousMouseState = default;
        private static int _clickCount;

        public static void Initialize()
        {
            _doubleClickTimeSpan = TimeSpan.FromSeconds(NSEvent.DoubleClickInterval);
        }

        /// <summary>
        /// The caller's state is Reset once it has been handled, and that reset value is what gets
        /// stored as the previous sample.
        /// </summary>
        public static void Update(ref RawMouseState state)
        {
            var active = state.Active;

            // When neither this sample nor the last one is active, only scrolling is forwarded and
            // the cursor is never read; the state is reset only if a scroll was posted.
            if (!active && !_previousMouseState.Active)
            {
                if (state.ScrollY != 0)
                {
                    PostMouseScroll(state.ScrollY);
                    state.Reset();
                }

                return;
            }

            // An event created with no source reports the current cursor location, which is the
            // base for the relative delta: cursor (100, 200) with X=5, Y=-3 gives events at (105,
            // 197).
            var point = new CGPoint();
            using (var genericEvent = new CGEvent((CGEventSource)null))
                point = genericEvent.Location;
            var x = (float)point.X + state.X;
            var y = (float)point.Y + state.Y;

            // Releases run even when the current sample is inactive, so buttons held in the last
            // active sample still get their up events when input stops.
            if (_previousMouseState.Active)
            {
                if (_previousMouseState.LeftButton && !state.LeftButton)
                    PostMouseAction(CGEventType.LeftMouseUp, x, y, _clickCount);
                if (_previousMouseState.MiddleButton && !state.MiddleButton)
                    PostMouseAction(CGEventType.OtherMouseUp, x, y, 1);
                if (_previousMouseState.RightButton && !state.RightButton)
                    PostMouseAction(CGEventType.RightMouseUp, x, y, 1);
            }

            if (active)
            {
                var anyDown = false;

                if (state.LeftButton)
                {
                    if (_previousMouseState.LeftButton)
                    {
                        PostMouseAction(CGEventType.LeftMouseDragged, x, y, _clickCount);
                    }
                    else
                    {
                        // The stopwatch measures time since the previous left press: with a 0.5 s
                        // interval a press 0.3 s after the last one gets count 2, and a third
                        // quick press also gets 2, never 3.
                        _clickCount = _stopwatch.Elapsed < _doubleClickTimeSpan ? 2 : 1;
                        _stopwatch.Restart();
                        PostMouseAction(CGEventType.LeftMouseDown, x, y, _clickCount);
                    }
                    anyDown = true;
                }
                if (state.MiddleButton)
                {
                    PostMouseAction(_previousMouseState.MiddleButton ? CGEventType.OtherMouseDragged : CGEventType.OtherMouseDown, x, y, 1);
                    anyDown = true;
                }
                if (state.RightButton)
                {
                    PostMouseAction(_previousMouseState.RightButton ? CGEventType.RightMouseDragged : CGEventType.RightMouseDown, x, y, 1);
                    anyDown = true;
                }
                // A plain move is posted only when no button is held, because drag and down events
                // already carry the new position.
                if (!anyDown)
                    PostMouseAction(CGEventType.MouseMoved, x, y, 1);

                if (state.ScrollY != 0)
                    PostMouseScroll(state.ScrollY);

                state.Reset();
                _previousMouseState = state;
            }
            else
                _previousMouseState = state;
        }

        /// <summary>
        /// Integer division by 8 means values from -7 to 7 post a zero-line scroll; for example 24
        /// becomes 3 lines.
        /// </summary>
        public static void PostMouseScroll(int scrollY)
        {
            using var scrollEvent = new CGEvent(
                null,
                CGScrollEventUnit.Line,
                scrollY / 8
            );
            CGEvent.Post(scrollEvent, CGEventTapLocation.HID);
        }

        /// <summary>
        /// Moves reuse the shared event; every other type gets a new event whose button is derived
        /// from the event type, with clickCount set as its click state.
        /// </summary>
        private static void PostMouseAction(CGEventType eventType, float x, float y, int clickCount)
        {
            if (eventType == CGEventType.MouseMoved)
            {
                _mouseMoveEvent.Location = new CGPoint(x, y);
                CGEvent.Post(_mouseMoveEvent, CGEventTapLocation.HID);
            }
            else
            {
                var button = eventType is CGEventType.OtherMouseDown or CGEventType.OtherMouseUp or CGEventType.OtherMouseDragged ? CGMouseButton.Center
                    : eventType is CGEventType.RightMouseDown or CGEventType.RightMouseUp or CGEventType.RightMouseDragged ? CGMouseButton.Right : CGMouseButton.Left;
                using var cgEvent = new CGEvent(null, eventType, new CGPoint(x, y), button);
                cgEvent.MouseEventClickState = clickCount;
                CGEvent.Post(cgEvent, CGEventTapLocation.HID);
            }
        }
    }
}
