/*
 * A tab button that colors its whole title gray normally and white while hovered or selected. The
 * title text and its range are captured once in AwakeFromNib into a mutable attributed string, and
 * each state or mouse change recolors that string and reassigns it as AttributedTitle.
 */
using System;
using AppKit;
using Foundation;

namespace CyveRel.Streamer;

[Register ("TabItemButton")]
public class TabItemButton : NSButton
{
    private static readonly NSDictionary NormalColorAttributes = new NSDictionary(NSStringAttributeKey.ForegroundColor, NSColor.FromRgb(128, 128, 128), Array.Empty<NSObject>());
    private static readonly NSDictionary HighlightColorAttributes = new NSDictionary(NSStringAttributeKey.ForegroundColor, NSColor.FromRgb(255, 255, 255), Array.Empty<NSObject>());

    private NSMutableAttributedString _attributedString;
    private NSRange _range;

    public TabItemButton(ObjCRuntime.NativeHandle handle) : base (handle) {
    }

    public override NSCellStateValue State
    {
        get => base.State;
        set {
            // Recoloring happens only when the state actually changes; setting the same state
            // leaves the title alone.
            if(value != this.State) {
                base.State = value;

                _attributedString.SetAttributes(value == NSCellStateValue.On ? HighlightColorAttributes : NormalColorAttributes, _range);
                AttributedTitle = _attributedString;
            }
        }
    }

    public override void AwakeFromNib()
    {
        base.AwakeFromNib ();

        string title = Title;
        _range = new NSRange(0, title.Length);
        _attributedString = new NSMutableAttributedString(title);

        // The tracking area uses the bounds at nib load and reports enter and exit only while the
        // window is key.
        var trackingArea = new NSTrackingArea(
            Bounds,
            NSTrackingAreaOptions.MouseEnteredAndExited | NSTrackingAreaOptions.ActiveInKeyWindow,
            this,
            null
        );

        AddTrackingArea(trackingArea);
    }

    public override void MouseEntered(NSEvent theEvent)
	{
        _attributedString.SetAttributes(HighlightColorAttributes, _range);
        AttributedTitle = _attributedString;

		base.MouseEntered(theEvent);
	}

	public override void MouseExited(NSEvent theEvent)
	{
        // A selected tab stays white after the pointer leaves.
        if (this.State != NSCellStateValue.On)
        {
            _attributedString.SetAttributes(NormalColorAttributes, _range);
            AttributedTitle = _attributedString;
        }

		base.MouseExited(theEvent);
	}

    public override void MouseUp(NSEvent theEvent)
    {
        // The title is whitened after the base click handling, whatever state that leaves.
        base.MouseUp(theEvent);

        _attributedString.SetAttributes(HighlightColorAttributes, _range);
        AttributedTitle = _attributedString;
    }
}
