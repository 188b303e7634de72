/*
 * Presents the permissions window as a floating, app-modal window centered over the visible main
 * window, or over the main screen when none is visible.
 */
using AppKit;
using CoreGraphics;
using Foundation;

namespace CyveRel.Streamer;

[Register ("PermissionsWindowController")]
public class PermissionsWindowController : NSWindowController
{
    public PermissionsWindowController(ObjCRuntime.NativeHandle handle) : base (handle) {
    }

    public void ShowModal()
    {
        NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);

        var window = Window;
        window.Level = NSWindowLevel.Floating;

        Center(window);

        window.OrderFront(null);

        // Blocks until the modal session for this window is stopped.
        NSApplication.SharedApplication.RunModalForWindow(window);
    }

    private void Center(NSWindow window)
    {
        var windowFrame = window.Frame;

        var currentWindow = NSApplication.SharedApplication.MainWindow;
        CGRect currentRect = currentWindow?.IsVisible == true ? currentWindow.Frame : NSScreen.MainScreen!.Frame;

        // Example: a parent frame at X 100 with width 800 gives midX 500, and a 400-wide window
        // then gets posX 300.
        var midX = currentRect.X + (currentRect.Width / 2);
        var midY = currentRect.Y + (currentRect.Height / 2);

        var posX = midX - (windowFrame.Width / 2);
        var posY = midY - (windowFrame.Height / 2);

        window.SetFrameOrigin(new CGPoint(posX, posY));
    }
}
