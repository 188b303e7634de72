/*
 * Controls the main window: the constructor publishes itself as Instance so other code can reach
 * the window's view controller, ShowWindow stays hidden when the app should start in the tray, and
 * a nested delegate turns closing into hiding while keeping the shared window-visibility flag and
 * video-folder refresh state current.
 */
using AppKit;
using CoreGraphics;
using Foundation;
using CyveRel.Core;

namespace CyveRel.Streamer;

[Register ("MainWindowController")]
public class MainWindowController : NSWindowController
{
    public MainWindowController(ObjCRuntime.NativeHandle handle) : base (handle) {
        Instance = this;
    }

    public static MainWindowController Instance { get; private set; }

    public override void WindowDidLoad()
    {
        base.WindowDidLoad();

        Window.Delegate = new MainWindowDelegate();
    }

    public override void ShowWindow(NSObject sender)
    {
        var hasValidAccountID = StreamerSettings.Default.HasValidAccountID;
        // Both conditions are required: without a valid account ID the window is shown even when
        // starting minimized is set.
        if (StreamerSettings.Default.StartMinimizedInTray && hasValidAccountID)
        {
            return;
        }

        base.ShowWindow (sender);
    }

    private class MainWindowDelegate : NSWindowDelegate
    {
        public override bool WindowShouldClose(NSObject sender)
        {
            // Returning false cancels the close; the window is only ordered out and the app leaves
            // the foreground, so it can be shown again later.
            if (sender is NSWindow window)
            {
                window.OrderOut (this);
                MacHelper.SetAppToForeground(false);

                DynamicSettings.Default.IsWindowVisible = false;
            }

            return false;
        }

        public override void DidBecomeKey(NSNotification notification)
        {
            DynamicSettings.Default.IsWindowVisible = true;

            // Only the Media tab lists video folders, so other tabs just mark them stale for a later
            // refresh.
            if (StreamerSettings.Default.SelectedTab == (byte)StreamerSelectedTab.Media)
            {
                DynamicSettings.Default.RefreshVideoFoldersAsync().Forget();
            }
            else
            {
                DynamicSettings.Default.NeedsVideoFolderRefresh = true;
            }
        }

        public override void DidMiniaturize(NSNotification notification)
        {
            DynamicSettings.Default.IsWindowVisible = false;
        }
    }
}
