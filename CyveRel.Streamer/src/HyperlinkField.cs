/*
 * Text field showing the pointing-hand cursor over its whole bounds; inherited cursor rects are
 * discarded so only that one applies.
 */
using AppKit;
using Foundation;

namespace CyveRel.Streamer;

[Register ("HyperlinkField")]
public class HyperlinkField : NSTextField
{
    public HyperlinkField(ObjCRuntime.NativeHandle handle) : base (handle) {
    }

    public override void ResetCursorRects()
    {
        base.ResetCursorRects();

        DiscardCursorRects();

        AddCursorRect(Bounds, NSCursor.PointingHandCursor);
    }
}
