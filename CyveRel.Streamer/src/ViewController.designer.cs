using Foundation;

namespace CyveRel.Streamer
{
    [Register("ViewController")]
    partial class ViewController
    {
        [Outlet]
        TabItemButton btnAbout { get; set; }

        [Outlet]
        TabItemButton btnAccounts { get; set; }

        [Outlet]
        AppKit.NSButton btnAddVideoFolder { get; set; }

        [Outlet]
        AppKit.NSButton btnCancel { get; set; }

        [Outlet]
        AppKit.NSButton btnChange { get; set; }

        [Outlet]
        AppKit.NSButton btnCheckUpdates { get; set; }

        [Outlet]
        AppKit.NSButton btnManagePermissions { get; set; }

        [Outlet]
        TabItemButton btnMedia { get; set; }

        [Outlet]
        TabItemButton btnOptions { get; set; }

        [Outlet]
        AppKit.NSButton btnPasteUrl { get; set; }

        [Outlet]
        AppKit.NSButton btnResetToDefaults { get; set; }

        [Outlet]
        AppKit.NSButton btnSave { get; set; }

        [Outlet]
        AppKit.NSButton btnScreenshots { get; set; }

        [Outlet]
        AppKit.NSButton btnVideos { get; set; }

        [Outlet]
        AppKit.NSButton chkAllowRemoteConnections { get; set; }

        [Outlet]
        AppKit.NSButton chkAskForComputerAccess { get; set; }

        [Outlet]
        AppKit.NSButton chkAutoAdjustBitrate { get; set; }

        [Outlet]
        AppKit.NSButton chkAutoSelectMicrophone { get; set; }

        [Outlet]
        AppKit.NSButton chkEncryptLocalTraffic { get; set; }

        [Outlet]
        AppKit.NSButton chkLockComputer { get; set; }

        [Outlet]
        AppKit.NSButton chkStartMinimizedInTray { get; set; }

        [Outlet]
        AppKit.NSButton chkStartWithMacOS { get; set; }

        [Outlet]
        AppKit.NSImageView imgPiracy { get; set; }

        [Outlet]
        AppKit.NSTextField lbAutoAdjustBitrate { get; set; }

        [Outlet]
        AppKit.NSTextField lbCodec { get; set; }

        [Outlet]
        HyperlinkField lbDiscord { get; set; }

        [Outlet]
        AppKit.NSTextField lbDownload { get; set; }

        [Outlet]
        AppKit.NSTextField lbEthernet { get; set; }

        [Outlet]
        AppKit.NSTextField lbGoogleID { get; set; }

        [Outlet]
        AppKit.NSTextField lbLatency { get; set; }

        [Outlet]
        AppKit.NSTextField lbMemory { get; set; }

        [Outlet]
        AppKit.NSTextField lbMetaID { get; set; }

        [Outlet]
        AppKit.NSTextField lbModel { get; set; }

        [Outlet]
        AppKit.NSTextField lbOS { get; set; }

        [Outlet]
        AppKit.NSTextField lbPFDID { get; set; }

        [Outlet]
        AppKit.NSTextField lbPicoID { get; set; }

        [Outlet]
        AppKit.NSTextField lbProcessor { get; set; }

        [Outlet]
        AppKit.NSTextField lbRemoteRouting { get; set; }

        [Outlet]
        HyperlinkField lbRouterSettings { get; set; }

        [Outlet]
        AppKit.NSTextField lbScreenshots { get; set; }

        [Outlet]
        AppKit.NSTextField lbUpdate { get; set; }

        [Outlet]
        AppKit.NSTextField lbVersion { get; set; }

        [Outlet]
        AppKit.NSTextField lbVideos { get; set; }

        [Outlet]
        AppKit.NSTextField lbViveID { get; set; }

        [Outlet]
        HyperlinkField lbWebsite { get; set; }

        [Outlet]
        AppKit.NSProgressIndicator pbDownload { get; set; }

        [Outlet]
        AppKit.NSPopUpButton popAudioStreaming { get; set; }

        [Outlet]
        AppKit.NSPopUpButton popCodec { get; set; }

        [Outlet]
        AppKit.NSStackView svVideoFolders { get; set; }

        [Outlet]
        AppKit.NSTabView tabView { get; set; }

        [Outlet]
        AppKit.NSTextField txtGoogleID { get; set; }

        [Outlet]
        AppKit.NSTextField txtMetaID { get; set; }

        [Outlet]
        AppKit.NSTextField txtPFDID { get; set; }

        [Outlet]
        AppKit.NSTextField txtPicoID { get; set; }

        [Outlet]
        AppKit.NSTextField txtViveID { get; set; }

        [Action("OnAboutClick:")]
        partial void OnAboutClick(NSObject sender);

        [Action("OnAccountsClick:")]
        partial void OnAccountsClick(NSObject sender);

        [Action("OnAddVideoFolderClick:")]
        partial void OnAddVideoFolderClick(NSObject sender);

        [Action("OnAllowRemoteConnectionsClick:")]
        partial void OnAllowRemoteConnectionsClick(NSObject sender);

        [Action("OnAskForComputerAccessClick:")]
        partial void OnAskForComputerAccessClick(NSObject sender);

        [Action("OnAudioStreamingChanged:")]
        partial void OnAudioStreamingChanged(NSObject sender);

        [Action("OnAutoAdjustBitrateClick:")]
        partial void OnAutoAdjustBitrateClick(NSObject sender);

        [Action("OnAutoSelectMicrophoneClick:")]
        partial void OnAutoSelectMicrophoneClick(NSObject sender);

        [Action("OnCancelDownloadClick:")]
        partial void OnCancelDownloadClick(NSObject sender);

        [Action("OnChangeClick:")]
        partial void OnChangeClick(NSObject sender);

        [Action("OnCheckForUpdatesClick:")]
        partial void OnCheckForUpdatesClickAsync(NSObject sender);

        [Action("OnEncryptLocalTrafficClick:")]
        partial void OnEncryptLocalTrafficClick(NSObject sender);

        [Action("OnGoogleIDEnter:")]
        partial void OnGoogleIDEnter(NSObject sender);

        [Action("OnLockComputerClick:")]
        partial void OnLockComputerClick(NSObject sender);

        [Action("OnManagePermissionsClick:")]
        partial void OnManagePermissionsClick(NSObject sender);

        [Action("OnMediaClick:")]
        partial void OnMediaClick(NSObject sender);

        [Action("OnMetaIDEnter:")]
        partial void OnMetaIDEnter(NSObject sender);

        [Action("OnOptionsClick:")]
        partial void OnOptionsClick(NSObject sender);

        [Action("OnPasteUrlClick:")]
        partial void OnPasteUrlClick(NSObject sender);

        [Action("OnPFDIDEnter:")]
        partial void OnPFDIDEnter(NSObject sender);

        [Action("OnPicoIDEnter:")]
        partial void OnPicoIDEnter(NSObject sender);

        [Action("OnPreferredCodecChanged:")]
        partial void OnPreferredCodecChanged(NSObject sender);

        [Action("OnResetToDefaultsClick:")]
        partial void OnResetToDefaultsClick(NSObject sender);

        [Action("OnSaveClick:")]
        partial void OnSaveClick(NSObject sender);

        [Action("OnScreenshotsClick:")]
        partial void OnScreenshotsClick(NSObject sender);

        [Action("OnStartMinimizedInTrayClick:")]
        partial void OnStartMinimizedInTrayClick(NSObject sender);

        [Action("OnStartWithMacOSClick:")]
        partial void OnStartWithMacOSClick(NSObject sender);

        [Action("OnVideosClick:")]
        partial void OnVideosClick(NSObject sender);

        [Action("OnViveIDEnter:")]
        partial void OnViveIDEnter(NSObject sender);

        void ReleaseDesignerOutlets()
        {
            if (btnAbout != null)
            {
                btnAbout.Dispose();
                btnAbout = null;
            }

            if (btnAccounts != null)
            {
                btnAccounts.Dispose();
                btnAccounts = null;
            }

            if (btnAddVideoFolder != null)
            {
                btnAddVideoFolder.Dispose();
                btnAddVideoFolder = null;
            }

            if (btnCancel != null)
            {
                btnCancel.Dispose();
                btnCancel = null;
            }

            if (btnChange != null)
            {
                btnChange.Dispose();
                btnChange = null;
            }

            if (btnCheckUpdates != null)
            {
                btnCheckUpdates.Dispose();
                btnCheckUpdates = null;
            }

            if (btnManagePermissions != null)
            {
                btnManagePermissions.Dispose();
                btnManagePermissions = null;
            }

            if (btnMedia != null)
            {
                btnMedia.Dispose();
                btnMedia = null;
            }

            if (btnOptions != null)
            {
                btnOptions.Dispose();
                btnOptions = null;
            }

            if (btnPasteUrl != null)
            {
                btnPasteUrl.Dispose();
                btnPasteUrl = null;
            }

            if (btnResetToDefaults != null)
            {
                btnResetToDefaults.Dispose();
                btnResetToDefaults = null;
            }

            if (btnSave != null)
            {
                btnSave.Dispose();
                btnSave = null;
            }

            if (btnScreenshots != null)
            {
                btnScreenshots.Dispose();
                btnScreenshots = null;
            }

            if (btnVideos != null)
            {
                btnVideos.Dispose();
                btnVideos = null;
            }

            if (chkAllowRemoteConnections != null)
            {
                chkAllowRemoteConnections.Dispose();
                chkAllowRemoteConnections = null;
            }

            if (chkAskForComputerAccess != null)
            {
                chkAskForComputerAccess.Dispose();
                chkAskForComputerAccess = null;
            }

            if (chkAutoAdjustBitrate != null)
            {
                chkAutoAdjustBitrate.Dispose();
                chkAutoAdjustBitrate = null;
            }

            if (chkAutoSelectMicrophone != null)
            {
                chkAutoSelectMicrophone.Dispose();
                chkAutoSelectMicrophone = null;
            }

            if (chkEncryptLocalTraffic != null)
            {
                chkEncryptLocalTraffic.Dispose();
                chkEncryptLocalTraffic = null;
            }

            if (chkLockComputer != null)
            {
                chkLockComputer.Dispose();
                chkLockComputer = null;
            }

            if (chkStartMinimizedInTray != null)
            {
                chkStartMinimizedInTray.Dispose();
                chkStartMinimizedInTray = null;
            }

            if (chkStartWithMacOS != null)
            {
                chkStartWithMacOS.Dispose();
                chkStartWithMacOS = null;
            }

            if (imgPiracy != null)
            {
                imgPiracy.Dispose();
                imgPiracy = null;
            }

            if (lbAutoAdjustBitrate != null)
            {
                lbAutoAdjustBitrate.Dispose();
                lbAutoAdjustBitrate = null;
            }

            if (lbCodec != null)
            {
                lbCodec.Dispose();
                lbCodec = null;
            }

            if (lbDiscord != null)
            {
                lbDiscord.Dispose();
                lbDiscord = null;
            }

            if (lbDownload != null)
            {
                lbDownload.Dispose();
                lbDownload = null;
            }

            if (lbEthernet != null)
            {
                lbEthernet.Dispose();
                lbEthernet = null;
            }

            if (lbGoogleID != null)
            {
                lbGoogleID.Dispose();
                lbGoogleID = null;
            }

            if (lbLatency != null)
            {
                lbLatency.Dispose();
                lbLatency = null;
            }

            if (lbMemory != null)
            {
                lbMemory.Dispose();
                lbMemory = null;
            }

            if (lbMetaID != null)
            {
                lbMetaID.Dispose();
                lbMetaID = null;
            }

            if (lbModel != null)
            {
                lbModel.Dispose();
                lbModel = null;
            }

            if (lbOS != null)
            {
                lbOS.Dispose();
                lbOS = null;
            }

            if (lbPicoID != null)
            {
                lbPicoID.Dispose();
                lbPicoID = null;
            }

            if (lbProcessor != null)
            {
                lbProcessor.Dispose();
                lbProcessor = null;
            }

            if (lbRemoteRouting != null)
            {
                lbRemoteRouting.Dispose();
                lbRemoteRouting = null;
            }

            if (lbRouterSettings != null)
            {
                lbRouterSettings.Dispose();
                lbRouterSettings = null;
            }

            if (lbScreenshots != null)
            {
                lbScreenshots.Dispose();
                lbScreenshots = null;
            }

            if (lbUpdate != null)
            {
                lbUpdate.Dispose();
                lbUpdate = null;
            }

            if (lbVersion != null)
            {
                lbVersion.Dispose();
                lbVersion = null;
            }

            if (lbVideos != null)
            {
                lbVideos.Dispose();
                lbVideos = null;
            }

            if (lbViveID != null)
            {
                lbViveID.Dispose();
                lbViveID = null;
            }

            if (lbWebsite != null)
            {
                lbWebsite.Dispose();
                lbWebsite = null;
            }

            if (pbDownload != null)
            {
                pbDownload.Dispose();
                pbDownload = null;
            }

            if (popAudioStreaming != null)
            {
                popAudioStreaming.Dispose();
                popAudioStreaming = null;
            }

            if (popCodec != null)
            {
                popCodec.Dispose();
                popCodec = null;
            }

            if (svVideoFolders != null)
            {
                svVideoFolders.Dispose();
                svVideoFolders = null;
            }

            if (tabView != null)
            {
                tabView.Dispose();
                tabView = null;
            }

            if (txtGoogleID != null)
            {
                txtGoogleID.Dispose();
                txtGoogleID = null;
            }

            if (txtMetaID != null)
            {
                txtMetaID.Dispose();
                txtMetaID = null;
            }

            if (txtPicoID != null)
            {
                txtPicoID.Dispose();
                txtPicoID = null;
            }

            if (txtViveID != null)
            {
                txtViveID.Dispose();
                txtViveID = null;
            }

            if (txtPFDID != null)
            {
                txtPFDID.Dispose();
                txtPFDID = null;
            }

            if (lbPFDID != null)
            {
                lbPFDID.Dispose();
                lbPFDID = null;
            }
        }
    }
}
