/*
 * Turns two absolute pointer states, left and right, into synthetic CoreGraphics mouse events
 * posted at the HID tap. Each Update call handles only one pointer: the one that alone has buttons
 * down, otherwise the one last used while it stays active, otherwise left before right.
 * UpdatePointer keeps a PointerInfo per pointer with its previous state and the time and place of
 * its last press. Presses within 1200 ms and 32 units of that press count as repeat clicks and
 * snap to its location. Up events are posted first, then down events, and a move or drag only when
 * nothing changed.
 */
using System;
using System.Diagnostics;
using CoreGraphics;
using NLog;
using CyveRel.Interfaces;
using CyveRel.Streamer.Bindings;
using Vector2 = Stride.Core.Mathematics.Vector2;

namespace CyveRel.Streamer
{
    public static class TouchInputHelper
    {
        private static readonly Logger Logger = LogManager.GetLogger(nameof(TouchInputHelper));

        private const int DoubleClickTime = 1200;
        private static readonly TimeSpan DoubleClickTimeSpan = TimeSpan.FromMilliseconds(DoubleClickTime);
        /// <summary>
        /// Squared radius, compared with squared distance so no square root is needed; 32 units is
        /// the click radius.
        /// </summary>
        private const float ClickDistanceSquared = 32 * 32;

        private static readonly Stopwatch _stopwatch = Stopwatch.StartNew();
        private static readonly CGEvent _mouseMoveEvent = new CGEvent(null, CGEventType.MouseMoved, CGPoint.Empty, CGMouseButton.Left);

        private struct PointerInfo
        {
            public int ClickCount;
            public RawPointerState PreviousState;
            public TimeSpan LastDownTime;
            public Vector2 LastDownLocation;
        }

        private static PointerInfo _leftPointerInfo, _rightPointerInfo;
        /// <summary>
        /// -1 means no pointer is locked; 0 is the left pointer and 1 the right.
        /// </summary>
        private static int _lastPointerIndex = -1;

        public static void Update(ref RawPointerState left, ref RawPointerState right)
        {
            var leftAnyDown = left.LeftDown || left.MiddleDown || left.RightDown;
            var rightAnyDown = right.LeftDown || right.MiddleDown || right.RightDown;

            // When both or neither pointer has buttons down, the lock is kept, and it is cleared
            // only once the locked pointer goes inactive.
            if (leftAnyDown && !rightAnyDown)
                _lastPointerIndex = 0;
            else if (rightAnyDown && !leftAnyDown)
                _lastPointerIndex = 1;
            else if (_lastPointerIndex == 0 && !left.Active || _lastPointerIndex == 1 && !right.Active)
                _lastPointerIndex = -1;

            // With no lock and both pointers active, left wins; the other pointer's PreviousState
            // is not updated while it is skipped.
            if (left.Active && _lastPointerIndex != 1)
            {
                UpdatePointer(ref left, ref _leftPointerInfo, leftAnyDown);
            }
            else if (right.Active && _lastPointerIndex != 0)
            {
                UpdatePointer(ref right, ref _rightPointerInfo, rightAnyDown);
            }
        }

        private static void UpdatePointer(ref RawPointerState state, ref PointerInfo info, bool isDown)
        {
            ref var previousState = ref info.PreviousState;

            var newLocation = new Vector2(state.X, state.Y);

            // Only the first press after all buttons were up counts as a new click.
            var shouldIncrement = isDown && !previousState.LeftDown && !previousState.MiddleDown && !previousState.RightDown;
            // Checked on every call, so while inside the window and radius even moves snap to the
            // last press location. Example: a press at (100,100), then another at (110,105) 0.5 s
            // later: the squared distance is 125, below 1024, so ClickCount becomes 2 and both
            // events post at (100,100). LastDownTime is not refreshed on a repeat, so the window
            // counts from the first press of the series.
            var isSameClick = _stopwatch.Elapsed - info.LastDownTime < DoubleClickTimeSpan && Vector2.DistanceSquared(newLocation, info.LastDownLocation) < ClickDistanceSquared;
            if (isSameClick)
            {
                newLocation = info.LastDownLocation;
                if (shouldIncrement)
                    info.ClickCount++;
            }
            else if (shouldIncrement)
            {
                info.LastDownTime = _stopwatch.Elapsed;
                info.LastDownLocation = newLocation;
                info.ClickCount = 1;
            }

            var anyTransition = false;
            // Up events are posted only once no button is down, so releasing one of two held
            // buttons posts nothing until both are up.
            if (previousState.Active && !isDown)
            {
                if (previousState.LeftDown && !state.LeftDown)
                {
                    PostMouseAction(CGEventType.LeftMouseUp, newLocation.X, newLocation.Y, info.ClickCount);
                    anyTransition = true;
                }
                if (previousState.MiddleDown && !state.MiddleDown)
                {
                    PostMouseAction(CGEventType.OtherMouseUp, newLocation.X, newLocation.Y, info.ClickCount);
                    anyTransition = true;
                }
                if (previousState.RightDown && !state.RightDown)
                {
                    PostMouseAction(CGEventType.RightMouseUp, newLocation.X, newLocation.Y, info.ClickCount);
                    anyTransition = true;
                }
            }

            if (state.Active)
            {
                if (isDown)
                {
                    if (state.LeftDown && !previousState.LeftDown)
                    {
                        PostMouseAction(CGEventType.LeftMouseDown, newLocation.X, newLocation.Y, info.ClickCount);
                        anyTransition = true;
                    }
                    if (state.MiddleDown && !previousState.MiddleDown)
                    {
                        PostMouseAction(CGEventType.OtherMouseDown, newLocation.X, newLocation.Y, info.ClickCount);
                        anyTransition = true;
                    }
                    if (state.RightDown && !previousState.RightDown)
                    {
                        PostMouseAction(CGEventType.RightMouseDown, newLocation.X, newLocation.Y, info.ClickCount);
                        anyTransition = true;
                    }
                }

                // With no up or down this call, a drag is posted for the held button, preferring
                // left, then middle, then right; otherwise a plain move.
                if (!anyTransition)
                {
                    var type = CGEventType.MouseMoved;
                    if (state.LeftDown)
                        type = CGEventType.LeftMouseDragged;
                    else if (state.MiddleDown)
                        type = CGEventType.OtherMouseDragged;
                    else if (state.RightDown)
                        type = CGEventType.RightMouseDragged;
                    PostMouseAction(type, newLocation.X, newLocation.Y, info.ClickCount);
                }
            }

            // Writes through the ref into the static PointerInfo, so the next call sees this
            // state.
            previousState = state;
        }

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
