/*
 * Drives a macOS settings window with four tabs (accounts, options, media, about). It fills them
 * from the StreamerSettings, DynamicSettings and shared download-settings singletons and writes
 * user edits straight back to them. ViewDidLoad subscribes to the settings' change events, fills
 * the pop-ups and calls each Update method once. Later changes arrive through the On…Changed
 * handlers, most of which queue the matching Update method on the main thread. Tab buttons only
 * store a tab index and rely on SelectedTabChanged to move the view. The video-folder list is
 * rebuilt from scratch on each change, adding folders as symbolic links made with the ln command
 * and removing them with Directory.Delete, each followed by a folder refresh.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

using AppKit;
using CoreGraphics;
using Foundation;
using CyveRel.Core;

namespace CyveRel.Streamer
{
    public partial class ViewController : NSViewController
    {
        /// <summary>
        /// One shared delegate instance, so the -= in UpdateVideoFolders detaches exactly the
        /// handler that += attached to each row's remove button; a fresh delegate each time would
        /// not match and would leave the subscription in place.
        /// </summary>
        private EventHandler _removeHandler;
        /// <summary>
        /// Captured from lbVideos in UpdateMediaTab so the generated folder rows use the same font
        /// as the Videos label; it must be set before UpdateVideoFolders builds any row.
        /// </summary>
        private NSFont _font;
        /// <summary>
        /// Captured from lbVersion in UpdateMediaTab and used as the text color of each row's
        /// resolved-path label.
        /// </summary>
        private NSColor _textColor;
        /// <summary>
        /// Enumeration options that skip entries the process cannot read and stay at the top level,
        /// without the "." and ".." entries.
        /// </summary>
        private readonly EnumerationOptions _enumerateOptions = new()
        {
            IgnoreInaccessible = true,
            RecurseSubdirectories = false,
            ReturnSpecialDirectories = false
        };
        /// <summary>
        /// System images shared by every folder row, loaded once rather than per row.
        /// </summary>
        private readonly NSImage _folderImage = NSImage.ImageNamed(NSImageName.Folder);
        private readonly NSImage _deleteImage = NSImage.ImageNamed(NSImageName.StopProgressTemplate);
        /// <summary>
        /// Views created by the last UpdateVideoFolders call; that method disposes them and clears
        /// the list before building new rows.
        /// </summary>
        private readonly List<IDisposable> _toDispose = new List<IDisposable>();

        protected ViewController(ObjCRuntime.NativeHandle handle) : base(handle)
        {
            // Note: this .ctor should not contain any initialization logic.
        }

        /// <summary>
        /// Subscribes before the first refresh so that no change made after this point is missed,
        /// then paints every tab from the current settings.
        /// </summary>
        public override void ViewDidLoad()
        {
            base.ViewDidLoad();

            _removeHandler = new EventHandler(OnRemoveActivated);

            StreamerSettings settings = StreamerSettings.Default;
            DynamicSettings dynamicSettings = DynamicSettings.Default;

            settings.SelectedTabChanged += OnSelectedTabChanged;
            // Runs the handler once by hand so the tab view and tab buttons match the stored tab
            // before any change event has fired.
            OnSelectedTabChanged(this, EventArgs.Empty);
            settings.ShowPairingRequestsChanged += OnShowPairingRequestsChanged;
            settings.CodecNameChanged += OnCodecNameChanged;
            dynamicSettings.ConnectionTypeChanged += OnConnectionTypeChanged;
            dynamicSettings.RoutingStatusChanged += OnRoutingStatusChanged;
            dynamicSettings.RouterUrlChanged += OnRouterUrlChanged;
            dynamicSettings.LatencyChanged += OnLatencyChanged;
            dynamicSettings.VideoFoldersChanged += OnVideoFoldersChanged;

            var sharedSettings = Mobile.SharedStreamerSettings.Default;

            sharedSettings.DownloadStateChanged += OnDownloadStateChanged;
            sharedSettings.DownloadProgressChanged += OnDownloadProgressChanged;

            // The version label is set once here and not refreshed later.
            lbVersion.StringValue = AssemblyHelper.ProductVersion;
            // The image is visible only when HasModifiedHostFile is true.
            imgPiracy.Hidden = !DynamicSettings.Default.HasModifiedHostFile;

            // Options tab

            popCodec.RemoveAllItems();
            // Items are added in Enum.GetValues order, so popup index i is the i-th codec value;
            // UpdateOptionsTab and OnPreferredCodecChanged convert between index and enum with a
            // plain cast that depends on this order.
            foreach (var codec in Enum.GetValues<MacCodec>())
                popCodec.AddItem(codec.GetDisplayName());

            // Item order is significant: OnAudioStreamingChanged treats index 0 as StreamAudio =
            // true and index 1 as false, and UpdateOptionsTab selects by the same rule.
            popAudioStreaming.RemoveAllItems();
            popAudioStreaming.AddItem("VR headset only");
            popAudioStreaming.AddItem("Computer only");

            // Update all tabs

            UpdateAccountsTab(true);
            // The Options tab must be filled after the pop-ups above have their items, since it
            // selects items by index.
            UpdateOptionsTab();
            UpdateMediaTab();
            UpdateAboutTab();

            // Queued on the main thread instead of called directly, so the permissions window can
            // open as a modal only after ViewDidLoad has returned.
            BeginInvokeOnMainThread(() => ShowPermissionsWindow());
        }

        /// <summary>
        /// Switches the accounts tab between two modes. With no valid account ID, it shows the
        /// editable text boxes and Save. With one, it shows read-only labels and Change.
        /// updateTextboxes false leaves whatever the user typed in the boxes untouched.
        /// </summary>
        public void UpdateAccountsTab(bool updateTextboxes)
        {
            StreamerSettings settings = StreamerSettings.Default;

            if (updateTextboxes)
            {
                txtMetaID.StringValue = settings.MetaID;
                txtPicoID.StringValue = settings.PicoID;
                txtGoogleID.StringValue = settings.GoogleID;
                txtPFDID.StringValue = settings.PFDID;
                txtViveID.StringValue = settings.ViveID;
            }

            // The labels read the plural properties (MetaIDs and the like), not the single values
            // loaded into the text boxes above.
            lbMetaID.StringValue = settings.MetaIDs;
            lbPicoID.StringValue = settings.PicoIDs;
            lbGoogleID.StringValue = settings.GoogleIDs;
            lbPFDID.StringValue = settings.PFDIDs;
            lbViveID.StringValue = settings.ViveIDs;

            // Every visibility flag below is derived from this one value, so the text boxes and
            // labels are never shown together.
            bool showStatus = settings.HasValidAccountID;

            txtMetaID.Hidden = showStatus;
            txtPicoID.Hidden = showStatus;
            txtGoogleID.Hidden = showStatus;
            txtPFDID.Hidden = showStatus;
            txtViveID.Hidden = showStatus;

            lbMetaID.Hidden = !showStatus;
            lbPicoID.Hidden = !showStatus;
            lbGoogleID.Hidden = !showStatus;
            lbPFDID.Hidden = !showStatus;
            lbViveID.Hidden = !showStatus;

            btnChange.Hidden = !showStatus;
            btnSave.Hidden = showStatus;
        }

        /// <summary>
        /// Copies StreamerSettings into the Options controls. It also repairs the stored codec when
        /// it is not a defined MacCodec value, writing Automatic back to the settings and selecting
        /// the first popup item.
        /// </summary>
        private void UpdateOptionsTab()
        {
            StreamerSettings settings = StreamerSettings.Default;

            MacCodec codec = settings.PreferredCodec;
            // A stored codec outside the enum, for example from an older settings file, would
            // otherwise select a nonexistent popup index.
            if (Enum.IsDefined(codec))
                popCodec.SelectItem((int)codec);
            else
            {
                settings.PreferredCodec = MacCodec.Automatic;
                popCodec.SelectItem(0);
            }

            // StreamAudio true maps to index 0, the first audio item; false maps to index 1.
            popAudioStreaming.SelectItem(settings.StreamAudio ? 0 : 1);

            chkAllowRemoteConnections.State = settings.AllowRemoteConnections ? NSCellStateValue.On : NSCellStateValue.Off;
            chkEncryptLocalTraffic.State = settings.EncryptLocalTraffic ? NSCellStateValue.On : NSCellStateValue.Off;
            chkAutoAdjustBitrate.State = settings.AutoAdjustBitrate ? NSCellStateValue.On : NSCellStateValue.Off;
            chkStartWithMacOS.State = settings.StartWithMacOS ? NSCellStateValue.On : NSCellStateValue.Off;
            chkStartMinimizedInTray.State = settings.StartMinimizedInTray ? NSCellStateValue.On : NSCellStateValue.Off;
            chkLockComputer.State = settings.LockComputer ? NSCellStateValue.On : NSCellStateValue.Off;
            chkAutoSelectMicrophone.State = settings.AutoSelectMicrophone ? NSCellStateValue.On : NSCellStateValue.Off;
            // The ask-for-access checkbox mirrors ShowPairingRequests, which
            // OnShowPairingRequestsChanged also keeps in sync.
            chkAskForComputerAccess.State = settings.ShowPairingRequests ? NSCellStateValue.On : NSCellStateValue.Off;
        }

        /// <summary>
        /// Shows the two media root paths and then rebuilds the folder rows. The font and color
        /// capture must come before UpdateVideoFolders, which reads them.
        /// </summary>
        private void UpdateMediaTab()
        {
            DynamicSettings settings = DynamicSettings.Default;
            lbScreenshots.StringValue = settings.ScreenshotsRootPath;
            lbVideos.StringValue = settings.VideosRootPath;
            _font = lbVideos.Font;
            _textColor = lbVersion.TextColor;

            UpdateVideoFolders();
        }

        /// <summary>
        /// Rebuilds the video-folder list. It clears the stack view, unhooks and disposes the
        /// previous rows, then adds one row per folder for at most the first 8 entries of
        /// DynamicSettings.VideoFolders. Each row holds an icon, the folder's last path segment,
        /// its symlink-resolved path and a remove button.
        /// </summary>
        private void UpdateVideoFolders()
        {
            // Replacing the subviews with an empty array detaches the old rows before they are
            // disposed below.
            svVideoFolders.Subviews = Array.Empty<NSView>();

            foreach (IDisposable toDispose in _toDispose)
            {
                // Only the buttons carry the remove handler, so only they need unhooking before
                // disposal.
                if (toDispose is NSButton button)
                    button.Activated -= _removeHandler;
                toDispose.Dispose();
            }
            _toDispose.Clear();

            // Take(8) caps the visible rows; a ninth folder and beyond are not listed. An empty
            // list leaves the stack view empty.
            foreach (string folder in DynamicSettings.Default.VideoFolders.Take(8))
            {
                NSStackView stackView = new NSStackView();
                stackView.Distribution = NSStackViewDistribution.Fill;
                stackView.Orientation = NSUserInterfaceLayoutOrientation.Horizontal;
                // Each row is held to a 20-point height, matching the 20×20 folder icon.
                stackView.HeightAnchor.ConstraintEqualTo(20).Active = true;
                _toDispose.Add(stackView);

                NSImageView image = new NSImageView(new CGRect(0, 0, 20, 20))
                {
                    Image = _folderImage,
                    ImageScaling = NSImageScale.ProportionallyUpOrDown
                };
                image.WidthAnchor.ConstraintEqualTo(20).Active = true;
                image.HeightAnchor.ConstraintEqualTo(20).Active = true;
                stackView.AddArrangedSubview(image);
                _toDispose.Add(image);

                NSTextField lbName = new NSTextField();
                // Path.GetFileName of "/Users/a/Videos/Trips" gives "Trips". For a path ending in
                // a separator it gives an empty string.
                lbName.StringValue = Path.GetFileName(folder);
                lbName.Font = _font;
                lbName.Editable = false;
                lbName.Bordered = false;
                lbName.BackgroundColor = NSColor.Clear;
                stackView.AddArrangedSubview(lbName);

                NSTextField lbLink = new NSTextField();
                // The second label shows where the entry really points: a symlink added by
                // OnAddVideoFolderClick shows its target folder here.
                lbLink.StringValue = (string)new NSString(folder).ResolveSymlinksInPath();
                lbLink.Font = _font;
                lbLink.TextColor = _textColor;
                lbLink.Editable = false;
                lbLink.Bordered = false;
                lbLink.BackgroundColor = NSColor.Clear;
                // Low horizontal hugging priority (10) lets this label stretch to take the spare
                // row width instead of the name label.
                lbLink.SetContentHuggingPriorityForOrientation(10, NSLayoutConstraintOrientation.Horizontal);
                stackView.AddArrangedSubview(lbLink);

                NSButton button = new NSButton()
                {
                    Image = _deleteImage,
                    Bordered = false,
                    ToolTip = "Remove",
                    AccessibilityHelp = folder
                };
                button.Activated += _removeHandler;
                stackView.AddArrangedSubview(button);
                _toDispose.Add(button);

                svVideoFolders.AddArrangedSubview(stackView);
            }
        }

        /// <summary>
        /// Fills the About tab. The computer model and macOS version come from async calls whose
        /// continuations run on AppDelegate.UIScheduler, so their labels are set on the UI thread.
        /// The rest is set synchronously, including fixed hyperlink labels built as attributed
        /// strings with a link, hand cursor and underline.
        /// </summary>
        private void UpdateAboutTab()
        {
            // Computer tab

            MacHelper.GetComputerModelAsync().ContinueWith(t => lbModel.StringValue = t.Result, CancellationToken.None, TaskContinuationOptions.None, AppDelegate.UIScheduler);
            lbProcessor.StringValue = MacHelper.GetCPUModel();
            UpdateCodec();
            lbMemory.StringValue = MacHelper.GetTotalMemory();
            MacHelper.GetMacOSVersionAsync().ContinueWith(t => lbOS.StringValue = t.Result, CancellationToken.None, TaskContinuationOptions.None, AppDelegate.UIScheduler);

            // Connection tab

            UpdateEthernet();

            // Set as the checkbox sets it: "No" in orange.
            lbAutoAdjustBitrate.StringValue = StreamerSettings.Default.AutoAdjustBitrate ? "Yes" : "No";
            // Uses the same Yes/No text and orange-for-No color as OnAutoAdjustBitrateClick, so
            // both paths render the label identically.
            lbAutoAdjustBitrate.TextColor = StreamerSettings.Default.AutoAdjustBitrate ? NSColor.Label : NSColor.Orange;
            UpdateRoutingStatus();
            UpdateRouterUrl();

            lbWebsite.AttributedStringValue = new NSAttributedString("www.streamerapp.example", new NSStringAttributes()
            {
                LinkUrl = new NSUrl("https://www.streamerapp.example"),
                Cursor = NSCursor.PointingHandCursor,
                UnderlineStyle = (int)NSUnderlineStyle.Single,
                Font = lbWebsite.Font
            });

            lbDiscord.AttributedStringValue = new NSAttributedString("community.streamerapp.example", new NSStringAttributes()
            {
                LinkUrl = new NSUrl("http://community.streamerapp.example"),
                Cursor = NSCursor.PointingHandCursor,
                UnderlineStyle = (int)NSUnderlineStyle.Single,
                Font = lbDiscord.Font
            });
        }

        private void UpdateCodec()
        {
            // A null CodecName shows as an empty label.
            lbCodec.StringValue = StreamerSettings.Default.CodecName ?? string.Empty;
        }

        /// <summary>
        /// Three outcomes: NotGigabit shows "Not Gigabit" in orange, Ethernet shows "Yes" in the
        /// normal label color, and every other connection type shows "No" in orange.
        /// </summary>
        private void UpdateEthernet()
        {
            var status = DynamicSettings.Default.ConnectionType;
            if (status == Net.NetworkConnectionType.NotGigabit)
            {
                lbEthernet.StringValue = "Not Gigabit";
                lbEthernet.TextColor = NSColor.Orange;
            }
            else if (status == Net.NetworkConnectionType.Ethernet)
            {
                lbEthernet.StringValue = "Yes";
                lbEthernet.TextColor = NSColor.Label;
            }
            else
            {
                lbEthernet.StringValue = "No";
                lbEthernet.TextColor = NSColor.Orange;
            }
        }

        /// <summary>
        /// NAT, DoubleNAT and CGNAT get their own text; every other status value falls through to
        /// "Public IP".
        /// </summary>
        private void UpdateRoutingStatus()
        {
            Net.RoutingStatus status = DynamicSettings.Default.RoutingStatus;

            if (status == Net.RoutingStatus.NAT)
                lbRemoteRouting.StringValue = "Regular NAT";
            else if (status == Net.RoutingStatus.DoubleNAT)
                lbRemoteRouting.StringValue = "Possible Double NAT";
            else if (status == Net.RoutingStatus.CGNAT)
                lbRemoteRouting.StringValue = "Carrier-grade NAT";
            else
                lbRemoteRouting.StringValue = "Public IP";
        }

        /// <summary>
        /// The text always shows the URL, but a link is attached only when the URL is non-empty.
        /// </summary>
        private void UpdateRouterUrl()
        {
            string url = DynamicSettings.Default.RouterUrl;

            lbRouterSettings.AttributedStringValue = new NSAttributedString(url, new NSStringAttributes()
            {
                LinkUrl = string.IsNullOrEmpty(url) ? null : new NSUrl(url),
                Cursor = NSCursor.PointingHandCursor,
                UnderlineStyle = (int)NSUnderlineStyle.Single
            });
        }

        private void UpdateLatency()
        {
            // A latency of 12 displays as "12 ms (Desktop)".
            lbLatency.StringValue = DynamicSettings.Default.Latency.ToString() + " ms (Desktop)";
        }

        /// <summary>
        /// Checks screen capture, audio capture and accessibility permissions. It returns without
        /// showing anything when all three are granted, unless force is true as in
        /// OnManagePermissionsClick. The window comes from the "Main" storyboard, gets the three
        /// results and runs modally.
        /// </summary>
        private void ShowPermissionsWindow(bool force = false)
        {
            bool screenCapture = PermissionsHelper.CheckScreenCapture();
            bool audioCapture = PermissionsHelper.CheckAudioCapture();
            bool accessibility = PermissionsHelper.CheckAccessibility();

            if (!force && screenCapture && audioCapture && accessibility)
                return;

            NSStoryboard storyboard = NSStoryboard.FromName("Main", null);
            PermissionsWindowController windowController = (PermissionsWindowController)storyboard.InstantiateControllerWithIdentifier("PermissionsWindowController");

            // The controller is checked for null before its content view controller is configured.
            if (windowController is not null)
            {
                PermissionsViewController viewController = (PermissionsViewController)windowController.ContentViewController;
                viewController.ScreenCapture = screenCapture;
                viewController.AudioCapture = audioCapture;
                viewController.Accessibility = accessibility;

                windowController.ShowModal();
            }
        }

        #region Event Handlers

        /// <summary>
        /// Clamps the stored tab to 0–3 (a stored 7 becomes 3, the About tab), selects that tab and
        /// checks exactly one of the four tab buttons. Opening the media tab also starts a
        /// video-folder refresh when DynamicSettings reports one is needed.
        /// </summary>
        private void OnSelectedTabChanged(object sender, EventArgs e)
        {
            int index = Math.Max(0, Math.Min(3, StreamerSettings.Default.SelectedTab));
            tabView.SelectAt(index);
            switch (index)
            {
                case 0:
                    btnAccounts.State = NSCellStateValue.On;
                    btnOptions.State = NSCellStateValue.Off;
                    btnMedia.State = NSCellStateValue.Off;
                    btnAbout.State = NSCellStateValue.Off;
                    break;
                case 1:
                    btnAccounts.State = NSCellStateValue.Off;
                    btnOptions.State = NSCellStateValue.On;
                    btnMedia.State = NSCellStateValue.Off;
                    btnAbout.State = NSCellStateValue.Off;
                    break;
                case 2:
                    btnAccounts.State = NSCellStateValue.Off;
                    btnOptions.State = NSCellStateValue.Off;
                    btnMedia.State = NSCellStateValue.On;
                    btnAbout.State = NSCellStateValue.Off;
                    // The refresh is fire-and-forget; when it changes the folders, the result
                    // reaches the view through VideoFoldersChanged and OnVideoFoldersChanged.
                    if (DynamicSettings.Default.NeedsVideoFolderRefresh)
                        DynamicSettings.Default.RefreshVideoFoldersAsync().Forget();
                    break;
                case 3:
                    btnAccounts.State = NSCellStateValue.Off;
                    btnOptions.State = NSCellStateValue.Off;
                    btnMedia.State = NSCellStateValue.Off;
                    btnAbout.State = NSCellStateValue.On;
                    break;
            }
        }

        private void OnShowPairingRequestsChanged(object sender, EventArgs e)
        {
            chkAskForComputerAccess.State = StreamerSettings.Default.ShowPairingRequests ? NSCellStateValue.On : NSCellStateValue.Off;
        }

        /// <summary>
        /// This handler and the four after it only queue the matching Update method on the main
        /// thread, so the label update runs there whichever thread raised the event.
        /// </summary>
        private void OnCodecNameChanged(object sender, EventArgs e)
        {
            BeginInvokeOnMainThread(UpdateCodec);
        }

        private void OnConnectionTypeChanged(object sender, EventArgs e)
        {
            BeginInvokeOnMainThread(UpdateEthernet);
        }

        private void OnRoutingStatusChanged(object sender, EventArgs e)
        {
            BeginInvokeOnMainThread(UpdateRoutingStatus);
        }

        private void OnRouterUrlChanged(object sender, EventArgs e)
        {
            BeginInvokeOnMainThread(UpdateRouterUrl);
        }

        private void OnLatencyChanged(object sender, EventArgs e)
        {
            BeginInvokeOnMainThread(UpdateLatency);
        }

        private void OnVideoFoldersChanged(object sender, EventArgs e)
        {
            BeginInvokeOnMainThread(UpdateVideoFolders);
        }

        /// <summary>
        /// Maps the shared download state to the download controls. None and CanPaste hide the
        /// progress bar and reset it to 0, differing only in the Paste URL button. RetrievingInfo
        /// shows an animated indeterminate bar with Cancel. Downloading shows a determinate bar
        /// whose value OnDownloadProgressChanged updates.
        /// </summary>
        private void OnDownloadStateChanged(object sender, EventArgs e)
        {
            NSApplication.SharedApplication.BeginInvokeOnMainThread(() =>
            {
                switch (Mobile.SharedStreamerSettings.Default.DownloadState)
                {
                    case Mobile.DownloadState.None:
                        btnPasteUrl.Hidden = true;
                        btnCancel.Hidden = true;
                        lbDownload.Hidden = true;
                        pbDownload.StopAnimation(null);
                        pbDownload.DoubleValue = 0;
                        pbDownload.Indeterminate = false;
                        pbDownload.Hidden = true;
                        break;
                    case Mobile.DownloadState.CanPaste:
                        btnPasteUrl.Hidden = false;
                        btnCancel.Hidden = true;
                        lbDownload.Hidden = true;
                        pbDownload.StopAnimation(null);
                        pbDownload.DoubleValue = 0;
                        pbDownload.Indeterminate = false;
                        pbDownload.Hidden = true;
                        break;
                    case Mobile.DownloadState.RetrievingInfo:
                        btnPasteUrl.Hidden = true;
                        btnCancel.Hidden = false;
                        lbDownload.Hidden = false;
                        lbDownload.StringValue = "Retrieving video information...";
                        pbDownload.DoubleValue = 0;
                        pbDownload.Indeterminate = true;
                        pbDownload.StartAnimation(null);
                        pbDownload.Hidden = false;
                        break;
                    case Mobile.DownloadState.Downloading:
                        btnPasteUrl.Hidden = true;
                        btnCancel.Hidden = false;
                        lbDownload.Hidden = false;
                        lbDownload.StringValue = "Downloading...";
                        // Downloading leaves DoubleValue as it is, so progress reported by
                        // OnDownloadProgressChanged is not reset here.
                        pbDownload.StopAnimation(null);
                        pbDownload.Indeterminate = false;
                        pbDownload.Hidden = false;
                        break;
                }
            });
        }

        private void OnDownloadProgressChanged(object sender, EventArgs e)
        {
            NSApplication.SharedApplication.BeginInvokeOnMainThread(() =>
            {
                pbDownload.DoubleValue = Mobile.SharedStreamerSettings.Default.DownloadProgress;
            });
        }

        /// <summary>
        /// Deletes the folder path stored on the clicked row's button. A failure, such as an
        /// exception from Directory.Delete, is shown in a critical alert. A refresh is started
        /// either way so the list reflects what is on disk.
        /// </summary>
        private void OnRemoveActivated(object sender, EventArgs e)
        {
            string path = ((NSButton)sender).AccessibilityHelp;

            try
            {
                Directory.Delete(path);
            }
#pragma warning disable CA1031 // Do not catch general exception types
            catch (Exception ex)
            {
                using NSAlert alert = new NSAlert();
                alert.AlertStyle = NSAlertStyle.Critical;
                alert.MessageText = "Failed to remove folder:\n" + ex.Message;
                alert.RunModal();
            }
#pragma warning restore CA1031 // Do not catch general exception types

            // Runs after both success and failure so the rows are rebuilt from the actual folder
            // contents.
            DynamicSettings.Default.RefreshVideoFoldersAsync().Forget();
        }

        partial void OnAboutClick(NSObject sender)
        {
            // Only the stored setting changes here; moving the tab view is left to
            // OnSelectedTabChanged through the SelectedTabChanged subscription. The other
            // tab-button handlers work the same way.
            StreamerSettings.Default.SelectedTab = (byte)StreamerSelectedTab.About;
        }

        partial void OnAccountsClick(NSObject sender)
        {
            StreamerSettings.Default.SelectedTab = (byte)StreamerSelectedTab.Setup;
        }

        /// <summary>
        /// Adds an outside folder to the videos root as a symbolic link. It rejects folders already
        /// under VideosRootPath, compared case-insensitively, and names that already exist there.
        /// After an attempt that passes both checks it starts a video-folder refresh, even when the
        /// link command fails.
        /// </summary>
        async partial void OnAddVideoFolderClick(NSObject sender)
        {
            using NSOpenPanel panel = new NSOpenPanel();
            panel.Title = "Select a Folder";
            panel.CanChooseFiles = false;
            panel.CanChooseDirectories = true;
            panel.AllowsMultipleSelection = false;

            if (panel.RunModal() == (int)NSModalResponse.OK)
            {
                string path = panel.Url?.Path;

                if (!string.IsNullOrEmpty(path))
                {
                    // With root "/Users/a/Videos/", picking "/Users/a/Videos/Trips" matches this
                    // prefix and is refused, since it is already inside the root.
                    if (path.StartsWith(DynamicSettings.Default.VideosRootPath, StringComparison.OrdinalIgnoreCase))
                    {
                        using NSAlert alert = new NSAlert();
                        alert.AlertStyle = NSAlertStyle.Warning;
                        alert.MessageText = "The selected folder is already included";
                        alert.RunModal();
                        return;
                    }

                    // The link takes the folder's whole name, so "My.Clips" gives a link named
                    // "My.Clips".
                    string name = Path.GetFileName(path);
                    string linkPath = Path.Combine(DynamicSettings.Default.VideosRootPath, name);
                    // Stops before ln runs when the target name is already taken under the root.
                    if (Directory.Exists(linkPath))
                    {
                        using NSAlert alert = new NSAlert();
                        alert.AlertStyle = NSAlertStyle.Warning;
                        alert.MessageText = $"A folder named '{name}' already exists under Videos.\nRename the source folder and try again.";
                        alert.RunModal();
                        return;
                    }

                    try
                    {
                        // Arguments go to ln as "-s", source, link path; a failed or overlong run
                        // throws into the catch below.
                        await RunProcessAsync("ln", "-s", path, linkPath);
                    }
#pragma warning disable CA1031 // Do not catch general exception types
                    catch (Exception ex)
                    {
                        using NSAlert alert = new NSAlert();
                        alert.AlertStyle = NSAlertStyle.Critical;
                        alert.MessageText = "Failed to add folder:\n" + ex.Message;
                        alert.RunModal();
                    }
#pragma warning restore CA1031 // Do not catch general exception types

                    DynamicSettings.Default.RefreshVideoFoldersAsync().Forget();
                }
            }
        }

        partial void OnAllowRemoteConnectionsClick(NSObject sender)
        {
            StreamerSettings.Default.AllowRemoteConnections = chkAllowRemoteConnections.State == NSCellStateValue.On;
        }

        partial void OnAskForComputerAccessClick(NSObject sender)
        {
            StreamerSettings.Default.ShowPairingRequests = chkAskForComputerAccess.State == NSCellStateValue.On;
        }

        partial void OnAudioStreamingChanged(NSObject sender)
        {
            // Index 0 sets StreamAudio true and index 1 sets it false.
            StreamerSettings.Default.StreamAudio = popAudioStreaming.IndexOfSelectedItem == 0;
        }

        /// <summary>
        /// Stores the checkbox value and updates the About tab's Yes/No label at once, so that
        /// label stays consistent without a settings event.
        /// </summary>
        partial void OnAutoAdjustBitrateClick(NSObject sender)
        {
            bool autoAdjust = chkAutoAdjustBitrate.State == NSCellStateValue.On;

            StreamerSettings.Default.AutoAdjustBitrate = autoAdjust;
            lbAutoAdjustBitrate.StringValue = autoAdjust ? "Yes" : "No";
            lbAutoAdjustBitrate.TextColor = autoAdjust ? NSColor.Label : NSColor.Orange;
        }

        partial void OnAutoSelectMicrophoneClick(NSObject sender)
        {
            StreamerSettings.Default.AutoSelectMicrophone = chkAutoSelectMicrophone.State == NSCellStateValue.On;
        }

        partial void OnCancelDownloadClick(NSObject sender)
        {
            YouTubeHelper.CancelDownload();
        }

        partial void OnChangeClick(NSObject sender)
        {
            // Confirmation is asked only while connected to a peer; otherwise the IDs are cleared
            // without a prompt.
            if (ConnectionManager.Status == Net.ConnectionStatus.ConnectedToPeer)
            {
                using (NSAlert alert = new NSAlert())
                {
                    alert.MessageText = "Removing the account information will disconnect you and prevent future connections.\n\nAre you sure you want to continue?";
                    alert.AddButton("No");
                    alert.AddButton("Yes");

                    // No: 1000, Yes: 1001
                    if (alert.RunModal() != (int)NSAlertButtonReturn.Second)
                        return;
                }
            }

            StreamerSettings settings = StreamerSettings.Default;
            settings.MetaID = null;
            settings.PicoID = null;
            settings.GoogleID = null;
            settings.PFDID = null;
            settings.ViveID = null;

            // false keeps the text boxes as they were, while the cleared settings switch the tab
            // back to edit mode.
            UpdateAccountsTab(false);
            ConnectionManager.DisconnectAsync().Forget();
        }

        /// <summary>
        /// Disables the button for the duration of the check and shows progress text. A null result
        /// is treated as a failure and offers to open the website through the system open command.
        /// true means an update is being installed, and false means none is available. The callback
        /// passed to the check switches the label to "Downloading..." on the main thread.
        /// </summary>
        async partial void OnCheckForUpdatesClickAsync(NSObject sender)
        {
            btnCheckUpdates.Enabled = false;

            lbUpdate.StringValue = "Checking...";
            bool? result = await UpdateHelper.CheckForUpdatesAsync(() => BeginInvokeOnMainThread(() => lbUpdate.StringValue = "Downloading..."));
            if (result is null)
            {
                lbUpdate.StringValue = string.Empty;

                using (NSAlert alert = new NSAlert())
                {
                    alert.AlertStyle = NSAlertStyle.Warning; // Error messes up the window sometimes
                    alert.MessageText = $"Unable to check for updates.\n\nWould you like to download the Streamer app from the website and manually install it on top to update?";
                    alert.AddButton("Yes");
                    alert.AddButton("No");

                    // Yes: 1000, No: 1001
                    if (alert.RunModal() == (int)NSAlertButtonReturn.First)
                        Process.Start("open", "https://www.streamerapp.example")?.Dispose();
                }
            }
            else if (result == true)
            {
                lbUpdate.StringValue = "Installing update...";
            }
            else
            {
                lbUpdate.StringValue = string.Empty;

                using (NSAlert alert = new NSAlert())
                {
                    alert.AlertStyle = NSAlertStyle.Informational;
                    alert.MessageText = $"No updates are currently available.";
                    alert.RunModal();
                }
            }

            btnCheckUpdates.Enabled = true;
        }

        partial void OnEncryptLocalTrafficClick(NSObject sender)
        {
            StreamerSettings.Default.EncryptLocalTraffic = chkEncryptLocalTraffic.State == NSCellStateValue.On;
        }

        partial void OnGoogleIDEnter(NSObject sender)
        {
            // Pressing Enter in any ID field saves all fields through OnSaveClick, as do the other
            // …IDEnter handlers.
            OnSaveClick(sender);
        }

        partial void OnLockComputerClick(NSObject sender)
        {
            StreamerSettings.Default.LockComputer = chkLockComputer.State == NSCellStateValue.On;
        }

        partial void OnManagePermissionsClick(NSObject sender)
        {
            ShowPermissionsWindow(true);
        }

        partial void OnMediaClick(NSObject sender)
        {
            StreamerSettings.Default.SelectedTab = (byte)StreamerSelectedTab.Media;
        }

        partial void OnMetaIDEnter(NSObject sender)
        {
            OnSaveClick(sender);
        }

        partial void OnOptionsClick(NSObject sender)
        {
            StreamerSettings.Default.SelectedTab = (byte)StreamerSelectedTab.Options;
        }

        partial void OnPasteUrlClick(NSObject sender)
        {
            // Queued on the main thread rather than called inline from the button action.
            NSApplication.SharedApplication.BeginInvokeOnMainThread(StreamerManager.VideoStreamer.PasteUrl);
        }

        partial void OnPFDIDEnter(NSObject sender)
        {
            OnSaveClick(sender);
        }

        partial void OnPicoIDEnter(NSObject sender)
        {
            OnSaveClick(sender);
        }

        partial void OnPreferredCodecChanged(NSObject sender)
        {
            // The popup index is cast straight to MacCodec, relying on items having been added in
            // Enum.GetValues order.
            StreamerSettings.Default.PreferredCodec = (MacCodec)popCodec.IndexOfSelectedItem;
        }

        /// <summary>
        /// Writes fixed defaults for every Options setting, then repaints the Options controls from
        /// the settings instead of setting each control by hand.
        /// </summary>
        partial void OnResetToDefaultsClick(NSObject sender)
        {
            StreamerSettings settings = StreamerSettings.Default;
            settings.PreferredCodec = MacCodec.Automatic;
            settings.StreamAudio = true;
            settings.AllowRemoteConnections = true;
            settings.EncryptLocalTraffic = false;
            settings.AutoAdjustBitrate = true;
            settings.StartWithMacOS = true;
            settings.StartMinimizedInTray = false;
            settings.LockComputer = false;
            settings.AutoSelectMicrophone = true;
            settings.ShowPairingRequests = true;

            UpdateOptionsTab();
        }

        /// <summary>
        /// Trims each ID field and truncates it: 30 characters for the first two, 254 for the next
        /// two, 50 for the last. A 35-character trimmed entry keeps its first 30. It then repaints
        /// the tab and starts a connection when an ID is valid and the manager is disconnected.
        /// </summary>
        partial void OnSaveClick(NSObject sender)
        {
            StreamerSettings settings = StreamerSettings.Default;

            // Streamer ID should always be a maximum of 30 characters
            string metaId = txtMetaID.StringValue.Trim();
            // The range end is clamped with Math.Min so a value shorter than the limit is kept
            // whole instead of throwing.
            settings.MetaID = metaId[..Math.Min(metaId.Length, 30)];
            string picoId = txtPicoID.StringValue.Trim();
            settings.PicoID = picoId[..Math.Min(picoId.Length, 30)];

            // Email addresses should be a maximum of 254 characters per RFC 3696.
            string googleId = txtGoogleID.StringValue.Trim();
            settings.GoogleID = googleId[..Math.Min(googleId.Length, 254)];

            string pfdId = txtPFDID.StringValue.Trim();
            settings.PFDID = pfdId[..Math.Min(pfdId.Length, 254)];

            string viveId = txtViveID.StringValue.Trim();
            settings.ViveID = viveId.Trim()[..Math.Min(viveId.Length, 50)];

            // Make sure all parsing rules are enforced
            UpdateAccountsTab(true);

            // Connect (or reconnect) with the new credentials
            if (settings.HasValidAccountID && ConnectionManager.Status == Net.ConnectionStatus.Disconnected)
                ConnectionManager.ConnectToServerAsync().Forget();
        }

        /// <summary>
        /// Stores a chosen folder as the screenshots root, shows it in the label and starts a
        /// screenshots-folder refresh. Cancelling the panel or getting an empty path changes
        /// nothing.
        /// </summary>
        partial void OnScreenshotsClick(NSObject sender)
        {
            using NSOpenPanel panel = new NSOpenPanel();
            panel.Title = "Select a Folder";
            panel.CanChooseFiles = false;
            panel.CanChooseDirectories = true;
            panel.AllowsMultipleSelection = false;

            if (panel.RunModal() == (int)NSModalResponse.OK)
            {
                string path = panel.Url?.Path;

                if (!string.IsNullOrEmpty(path))
                {
                    StreamerSettings.Default.ScreenshotsRootPath = path;
                    lbScreenshots.StringValue = path;

                    DynamicSettings.Default.RefreshScreenshotsFolderAsync().Forget();
                }
            }
        }

        partial void OnStartMinimizedInTrayClick(NSObject sender)
        {
            StreamerSettings.Default.StartMinimizedInTray = chkStartMinimizedInTray.State == NSCellStateValue.On;
        }

        partial void OnStartWithMacOSClick(NSObject sender)
        {
            StreamerSettings.Default.StartWithMacOS = chkStartWithMacOS.State == NSCellStateValue.On;
        }

        /// <summary>
        /// Stores a chosen folder as the videos root, always ending in a directory separator, shows
        /// it and starts a video-folder refresh. Cancelling changes nothing.
        /// </summary>
        partial void OnVideosClick(NSObject sender)
        {
            using NSOpenPanel panel = new NSOpenPanel();
            panel.Title = "Select a Folder";
            panel.CanChooseFiles = false;
            panel.CanChooseDirectories = true;
            panel.AllowsMultipleSelection = false;

            if (panel.RunModal() == (int)NSModalResponse.OK)
            {
                string path = panel.Url?.Path;

                if (!string.IsNullOrEmpty(path))
                {
                    // "/Users/a/Videos" becomes "/Users/a/Videos/"; a path that already ends in
                    // the separator is left as is.
                    if (path[^1] != Path.DirectorySeparatorChar)
                        path += Path.DirectorySeparatorChar;
                    StreamerSettings.Default.VideosRootPath = path;
                    lbVideos.StringValue = path;

                    DynamicSettings.Default.RefreshVideoFoldersAsync().Forget();
                }
            }
        }

        partial void OnViveIDEnter(NSObject sender)
        {
            OnSaveClick(sender);
        }

        /// <summary>
        /// Runs a command without a shell and waits up to 3000 ms for it to exit. A timeout
        /// surfaces as a cancellation exception from WaitForExitAsync, and a nonzero exit code as
        /// an IOException, both for the caller to catch.
        /// </summary>
        private static async Task RunProcessAsync(string filename, params string[] arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(filename)
            {
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            // ArgumentList passes each argument separately, so paths containing spaces reach the
            // process as single arguments without quoting.
            foreach (string argument in arguments)
                startInfo.ArgumentList.Add(argument);

            Process process = Process.Start(startInfo);
            try
            {
                // The token cancels after 3000 ms; disposing the source after the wait is fine
                // because the wait has already finished or thrown.
                using (CancellationTokenSource cts = new CancellationTokenSource(3000))
                    await process.WaitForExitAsync(cts.Token);
                // A failed command is reported in the caller's alert as well.
                if (process.ExitCode != 0)
                    throw new IOException($"{filename} exited with code {process.ExitCode}.");
            }
            finally
            {
                // The null-conditional covers Process.Start returning null.
                process?.Dispose();
            }
        }

        #endregion // Event Handlers
    }
}
