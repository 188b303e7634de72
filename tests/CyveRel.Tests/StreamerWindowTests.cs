/*
 * Drives the app's main window, loaded from the Main storyboard, through ConsoleHost commands run
 * on the main thread. The constructor sets up the app delegate and a single window that every test
 * instance shares, then shows it. Type runs one console line on the main thread. Control fetches a
 * named view on the main thread and hands it back to the test. Tests that leave the accounts tab
 * click btnAccounts at the end, so the next test starts on the accounts tab.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AppKit;
using CyveRel.Streamer;
using MacOSStandIn;

namespace CyveRel.Tests;

/// <summary>
/// The main window as the app opens it (Main.storyboard through the stand-in's NSStoryboard), driven
/// by the console host's typed lines on the main loop.
/// </summary>
[Collection("Streamer")]
public class StreamerWindowTests
{
    /// <summary>
    /// Static and set only once through ??=, so every test instance works against the same window
    /// and its state carries over between tests.
    /// </summary>
    private static MainWindowController _window;
    private readonly StreamerFixture _streamer;

    public StreamerWindowTests(StreamerFixture streamer)
    {
        _streamer = streamer;
        // As NSApplication.Main does: the delegate first, then the storyboard's window.
        NSApplication.SharedApplication.InvokeOnMainThread(() => NSApplication.SharedApplication.Delegate ??= new AppDelegate());
        // Runs after the delegate line, keeping the delegate-then-window order.
        NSApplication.SharedApplication.InvokeOnMainThread(() =>
            _window ??= (MainWindowController)NSStoryboard.FromName("Main", null).InstantiateInitialController());
        NSApplication.SharedApplication.InvokeOnMainThread(() => _window.ShowWindow(null));
    }

    private static ViewController Controller => (ViewController)_window.ContentViewController;

    private static void Type(string line) => NSApplication.SharedApplication.InvokeOnMainThread(() => ConsoleHost.Execute(line));

    /// <summary>
    /// Relies on InvokeOnMainThread having run the lambda before it returns. Otherwise the result
    /// would still be null.
    /// </summary>
    private static T Control<T>(string name) where T : NSView
    {
        T control = null;
        NSApplication.SharedApplication.InvokeOnMainThread(() => control = ConsoleHost.Control<T>(name));
        return control;
    }

    [Fact]
    public void TabButtonsSwitchTabsAndTheChoiceIsKept()
    {
        Type("click btnMedia");
        Assert.Equal(2, (int)Control<NSTabView>("tabView").SelectedIndex);
        Assert.Equal(NSCellStateValue.On, Control<NSButton>("btnMedia").State);
        Assert.Equal(NSCellStateValue.Off, Control<NSButton>("btnAccounts").State);
        Assert.Equal(2, StreamerSettings.Default.SelectedTab);
        Type("click btnAccounts");
        Assert.Equal(0, StreamerSettings.Default.SelectedTab);
    }

    [Fact]
    public async Task SavedIdsAreTrimmedCutAndShownUntilChanged()
    {
        Type("click btnChange");
        Type("type txtPicoID   pico-user-with-a-rather-long-name-1234  ");
        Type("type txtViveID vive");
        Type("click btnSave");
        try
        {
            // Surrounding spaces are trimmed and the rest is cut to 30 characters.
            Assert.Equal("pico-user-with-a-rather-long-n", StreamerSettings.Default.PicoID);
            Assert.Equal("vive", StreamerSettings.Default.ViveID);
            // The label shows PicoIDs, not the stored PicoID itself.
            Assert.Equal(StreamerSettings.Default.PicoIDs, Control<NSTextField>("lbPicoID").StringValue);
            Assert.False(Control<NSButton>("btnChange").Hidden);
            Assert.True(Control<NSTextField>("txtPicoID").Hidden);

            // btnChange clears PicoID and shows the input fields again.
            Type("click btnChange");
            Assert.Null(StreamerSettings.Default.PicoID);
            Assert.False(Control<NSTextField>("txtPicoID").Hidden);
            // Typing a field name with no text empties that field.
            foreach (var field in new[] { "txtMetaID", "txtPicoID", "txtGoogleID", "txtPFDID", "txtViveID" })
                Type($"type {field}");
            Type("click btnSave");
            // With every ID empty, Save stays visible and no valid account ID exists.
            Assert.False(Control<NSButton>("btnSave").Hidden);
            Assert.False(StreamerSettings.Default.HasValidAccountID);
        }
        finally
        {
            StreamerSettings.Default.MetaID = "alice";
            StreamerSettings.Default.PicoID = null;
            StreamerSettings.Default.ViveID = null;
            // Puts back the account IDs the suite expects and refreshes the accounts tab on the
            // main thread.
            NSApplication.SharedApplication.InvokeOnMainThread(() => Controller.UpdateAccountsTab(true));
            // As Save does: the streamer listens again for the saved account.
            await ConnectionManager.ConnectToServerAsync();
        }
    }

    [Fact]
    public void OptionsAreStoredAndResetToDefaults()
    {
        Type("click btnOptions");
        Type("check chkLockComputer on");
        // Item 4 of popCodec is x264, as the assertion shows.
        Type("select popCodec 4");
        Assert.True(StreamerSettings.Default.LockComputer);
        Assert.Equal(MacCodec.x264, StreamerSettings.Default.PreferredCodec);

        Type("click btnResetToDefaults");
        Assert.False(StreamerSettings.Default.LockComputer);
        Assert.Equal(MacCodec.Automatic, StreamerSettings.Default.PreferredCodec);
        Assert.Equal(NSCellStateValue.Off, Control<NSButton>("chkLockComputer").State);
        Type("click btnAccounts");
    }

    [Fact]
    public async Task UpdateCheckSaysWhenThereIsNothingNewAndWhenTheServerIsDown()
    {
        // One console answer per update check. The first check, with no servers running, takes "2"
        // and its message mentions the website. Peek returning '1' shows the first answer was
        // used. The second check, with servers started, takes "1" and leaves Peek at -1.
        Console.SetIn(new StringReader("2\n1\n"));
        Type("click btnAbout");
        Type("click btnCheckUpdates");
        await StreamerFixture.WaitForAsync(() => Console.In.Peek() == '1');
        Assert.Contains("website", _streamer.Output.ToString(), StringComparison.OrdinalIgnoreCase);

        await using (var servers = new Servers.Servers(StreamerFixture.Certificate, StreamerFixture.CertificateKey))
        {
            await servers.StartAsync();
            Type("click btnCheckUpdates");
            await StreamerFixture.WaitForAsync(() => Console.In.Peek() == -1);
            Assert.Contains("No updates are currently available.", _streamer.Output.ToString());
        }
        Type("click btnAccounts");
    }

    [Fact]
    public async Task VideoFolderLinksAreAddedRefusedAndRemoved()
    {
        // The source folder sits outside the library root and has a dotted name.
        var root = Path.Combine(Path.GetTempPath(), $"library-{Environment.ProcessId}");
        var source = Path.Combine(Path.GetTempPath(), $"sources-{Environment.ProcessId}", "My.Clips");
        Directory.CreateDirectory(Path.Combine(root, "Inside"));
        Directory.CreateDirectory(source);
        StreamerSettings.Default.VideosRootPath = root;
        await DynamicSettings.Default.RefreshVideoFoldersAsync();
        // Folder picks are supplied in order. The first is the source, which gets linked. Next
        // comes root/Inside, refused as already included, then source again, refused because
        // My.Clips already exists. Each refusal is followed by a "1" line.
        Console.SetIn(new StringReader($"{source}\n{Path.Combine(root, "Inside")}\n1\n{source}\n1\n"));
        Type("click btnMedia");

        Type("click btnAddVideoFolder");
        await StreamerFixture.WaitForAsync(() => Control<NSStackView>("svVideoFolders").Subviews.Length == 1);
        Assert.True(Directory.Exists(Path.Combine(root, "My.Clips")));

        Type("click btnAddVideoFolder");
        await StreamerFixture.WaitForAsync(() => _streamer.Output.ToString().Contains("The selected folder is already included"));
        Type("click btnAddVideoFolder");
        await StreamerFixture.WaitForAsync(() => _streamer.Output.ToString().Contains("A folder named 'My.Clips' already exists"));

        // This click in the stack view removes the link. The linked My.Clips folder disappears,
        // while the source folder remains.
        Type("click svVideoFolders.1.4");
        await StreamerFixture.WaitForAsync(() => Control<NSStackView>("svVideoFolders").Subviews.Length == 0);
        Assert.False(Directory.Exists(Path.Combine(root, "My.Clips")));
        Assert.True(Directory.Exists(source));
        Type("click btnAccounts");
    }

    [Fact]
    public void MinimizingHidesTheWindowAndTheDockIconBringsItBack()
    {
        // Minimizing hides both the window and the IsWindowVisible flag. The dock command restores
        // both.
        Type("minimize");
        Assert.False(_window.Window.IsVisible || DynamicSettings.Default.IsWindowVisible);
        Type("dock");
        Assert.True(_window.Window.IsVisible && DynamicSettings.Default.IsWindowVisible);
    }

    [Fact]
    public async Task PermissionsWindowShowsTheMissingPermissionsUntilDismissed()
    {
        // BeginInvokeOnMainThread queues the click without waiting, so the test thread can keep
        // polling while the modal Permissions window runs.
        NSApplication.SharedApplication.BeginInvokeOnMainThread(() => ConsoleHost.Execute("click btnManagePermissions"));
        await StreamerFixture.WaitForAsync(() => NSApplication.SharedApplication.ModalWindow?.IsVisible == true);
        Assert.Equal("Permissions", NSApplication.SharedApplication.ModalWindow.Title);
        // Waits for the screen-capture button to become hidden before dismissing the window.
        await StreamerFixture.WaitForAsync(() => Control<NSButton>("btnScreenCapture").Hidden);

        Type("click btnDismiss");
        await StreamerFixture.WaitForAsync(() => NSApplication.SharedApplication.ModalWindow == null);
    }
}
