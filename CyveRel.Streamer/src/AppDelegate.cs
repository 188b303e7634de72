/*
 * Runs the menu-bar app's startup and shutdown: it builds the status-bar menu and the main menu,
 * forces the dark appearance, and brings the app forward unless it may start hidden in the tray.
 * The app and status-bar icons follow ConnectionManager.Status through UpdateIcon, which runs 2
 * seconds after launch and again on the main thread after each StatusChanged event.
 * DidFinishLaunching loads the icon images and creates _statusItem, so UpdateIcon may only run
 * after it. WillTerminate unsubscribes from status changes before shutting down the streamer and
 * virtual display helpers.
 */
using AppKit;
using Foundation;
using CyveRel.Core;
using CyveRel.Net;

namespace CyveRel.Streamer;

[Register("AppDelegate")]
public class AppDelegate : NSApplicationDelegate
{
    /// <summary>
    /// Captured in the constructor, so continuations scheduled on it run in the synchronization
    /// context that created the delegate.
    /// </summary>
    public static TaskScheduler UIScheduler { get; private set; }

    public AppDelegate()
    {
        UIScheduler = TaskScheduler.FromCurrentSynchronizationContext();
    }

    public override void DidFinishLaunching(NSNotification notification)
    {
        _appIcon = NSImage.ImageNamed("AppIcon");
        _appIconConnected = NSImage.ImageNamed("AppIconConnected");
        _appIconDisconnected = NSImage.ImageNamed("AppIconDisconnected");

        _statusIcon = NSImage.ImageNamed("StatusIcon");
        _statusIconConnected = NSImage.ImageNamed("StatusIconConnected");
        _statusIconDisconnected = NSImage.ImageNamed("StatusIconDisconnected");

        _statusItem = NSStatusBar.SystemStatusBar.CreateStatusItem(NSStatusItemLength.Variable);
        var menu = new NSMenu("CyveRel Streamer");
        menu.AddItem(new NSMenuItem("Streamer Options...", OnOptionsClick));
        menu.AddItem(NSMenuItem.SeparatorItem);
        menu.AddItem(new NSMenuItem("Exit", OnExitClick));
        _statusItem.Menu = menu;

        _mainMenu = new NSMenu();
        var appMenuItem = new NSMenuItem();
        _mainMenu.AddItem(appMenuItem);

        var appMenu = new NSMenu();
        // Terminates through the shared application with Command-Q as the key equivalent,
        // separately from the status-bar Exit item.
        var exitMenuItem = new NSMenuItem("Exit", (s, e) => NSApplication.SharedApplication.Terminate(s as NSObject))
        {
            KeyEquivalent = "q"
        };
        appMenu.AddItem(exitMenuItem);
        appMenuItem.Submenu = appMenu;

        NSApplication.SharedApplication.MainMenu = _mainMenu;

        ConnectionManager.MessagingClient.StatusChanged += OnStatusChanged;

        // Set up Apple event handlers
        NSAppleEventManager.SharedAppleEventManager.SetEventHandler(this, new ObjCRuntime.Selector("handleQuitEvent:"), AEEventClass.AppleEvent, AEEventID.QuitApplication);

        // Sets the icons once, 2 seconds after launch, on UIScheduler, whether or not any
        // StatusChanged event has fired by then.
        Task.Delay(2000).ContinueWith((t) => UpdateIcon(), CancellationToken.None, TaskContinuationOptions.None, UIScheduler).Forget();

        // Setup forced dark theme
        NSApplication.SharedApplication.Appearance = NSAppearance.GetAppearance(NSAppearance.NameDarkAqua);

        var hasValidAccountID = StreamerSettings.Default.HasValidAccountID;
        // The app stays hidden in the tray only when StartMinimizedInTray is set and the account
        // ID is valid; in every other case it comes to the foreground.
        if (!StreamerSettings.Default.StartMinimizedInTray || !hasValidAccountID)
        {
            if (!hasValidAccountID)
            {
                // Make sure we are on first tab if somehow we start without having a valid account ID
                StreamerSettings.Default.SelectedTab = (byte)StreamerSelectedTab.Setup;
            }

            MacHelper.SetAppToForeground(true);
        }

        MouseInputHelper.Initialize();
    }

    /// <summary>
    /// Called when the app is reopened, such as from the Dock; with no visible window it shows the
    /// main window, if one exists, and returns true.
    /// </summary>
    public override bool ApplicationShouldHandleReopen(NSApplication sender, bool hasVisibleWindows)
    {
        if (!hasVisibleWindows)
        {
            MainWindowController.Instance?.Window?.MakeKeyAndOrderFront(this);
            MacHelper.SetAppToForeground(true);
        }

        return true;
    }

    /// <summary>
    /// Closes any modal window and ends its modal session, then allows termination at once.
    /// </summary>
    public override NSApplicationTerminateReply ApplicationShouldTerminate(NSApplication sender)
    {
        var modalWindow = NSApplication.SharedApplication.ModalWindow;
        if (modalWindow is not null)
        {
            modalWindow.Close();
            NSApplication.SharedApplication.StopModal();
        }

        return NSApplicationTerminateReply.Now;
    }

    public override void WillTerminate(NSNotification notification)
    {
        ConnectionManager.MessagingClient.StatusChanged -= OnStatusChanged;
        StreamerManager.Shutdown();
        VirtualDisplayHelper.Shutdown();
    }

    private void UpdateIcon()
    {
        var appIcon = _appIcon;
        var statusIcon = _statusIcon;

        // Any status other than these two keeps the default icons.
        switch (ConnectionManager.Status)
        {
            case ConnectionStatus.ConnectedToPeer:
                appIcon = _appIconConnected;
                statusIcon = _statusIconConnected;
                break;
            case ConnectionStatus.Disconnected:
                appIcon = _appIconDisconnected;
                statusIcon = _statusIconDisconnected;
                break;
        }

        NSApplication.SharedApplication.ApplicationIconImage = appIcon;
        _statusItem.Button.Image = statusIcon;
    }

    /// <summary>
    /// The exported name must match the selector registered for the quit Apple event in
    /// DidFinishLaunching.
    /// </summary>
    [Export("handleQuitEvent:")]
    public void HandleQuitEvent(NSAppleEventDescriptor eventDescriptor)
    {
        NSApplication.SharedApplication.Terminate(this);
    }

    private void OnStatusChanged(object? sender, EventArgs e)
    {
        // Posts UpdateIcon to the main thread because it changes AppKit images, whatever thread
        // raised the event.
        NSApplication.SharedApplication.BeginInvokeOnMainThread(() => UpdateIcon());
    }

    private void OnOptionsClick(object? sender, EventArgs e)
    {
        MacHelper.SetAppToForeground(true);
    }

    private void OnExitClick(object? sender, EventArgs e)
    {
        NSApplication.SharedApplication.Terminate(this);
    }

    void ReleaseDesignerOutlets()
    {
    }

    /// <summary>
    /// These fields are assigned in DidFinishLaunching; until then they are null despite the
    /// non-null annotation.
    /// </summary>
    private NSStatusItem _statusItem = null!;
    private NSImage _appIcon = null!;
    private NSImage _appIconConnected = null!;
    private NSImage _appIconDisconnected = null!;
    private NSImage _statusIcon = null!;
    private NSImage _statusIconConnected = null!;
    private NSImage _statusIconDisconnected = null!;
    private NSMenu _mainMenu = null!;
}
