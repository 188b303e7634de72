/*
 * Names the kinds of message as one-byte codes, grouped in numbered ranges: peer and update
 * status, settings reloads and changes, streaming and VR control, games, monitors, videos and
 * subtitles, and app commands.
 */
namespace CyveRel.Net
{
    /// <summary>
    /// The byte base type limits values to 0 through 255, and no member is 0, so
    /// default(MessageType) holds an unnamed value.
    /// </summary>
    public enum MessageType : byte
    {
        /// <summary>
        /// Each number is explicit and the ranges leave gaps, so members can be reordered without
        /// changing values, but renumbering one changes what an already stored byte decodes to.
        /// </summary>
        PeerInfo = 1,
        CrashCallstack = 3,
        UpdateRequired = 4,
        UpdateUnavailable = 5,
        UpdateInProgress = 6,
        UserSettingsReload = 11,
        UserSettingsPropertyChanged = 12,
        MobileSettingsReload = 13,
        MobileSettingsPropertyChanged = 14,
        StreamerSettingsReload = 15,
        StreamerSettingsPropertyChanged = 16,
        BoundaryDataChanged = 21,
        SkeletonDataChanged = 22,
        BeginStreaming = 23,
        RestartStreaming = 24,
        SwitchMonitor = 25,
        ToggleDictation = 26,
        LaunchStreamVR = 27,
        ExitSteamVR = 28,
        Recenter = 29,
        RequestGames = 30,
        Games = 31,
        RequestGameThumbnails = 32,
        GameThumbnail = 33,
        LaunchGame = 34,
        ExitGame = 35,
        GameExited = 36,
        ShowDesktop = 40,
        DisposeGamepadEmulation = 41,
        AddMonitor = 42,
        RemoveMonitor = 43,
        SetMonitorPortrait = 44,
        RequestVideos = 50,
        Videos = 51,
        RequestVideoThumbnails = 52,
        VideoThumbnail = 53,
        PlayVideo = 54,
        DownloadVideo = 55,
        StopVideo = 56,
        VideoStopped = 57,
        SeekVideo = 58,
        CancelDownloadVideo = 59,
        AudioTracks = 60,
        SetAudioStreamIndex = 61,
        PasteUrl = 62,
        CancelPasteUrl = 63,
        VideoAdded = 64,
        SubtitleTracks = 65,
        SetSubtitleTrackId = 66,
        SetSubtitleStreamIndex = 67,
        SetSubtitleOffsetAmount = 68,
        ScreenshotToDesktop = 70,
        Exit = 71,
        EnableVRPassthrough = 72,
        DisableVRPassthrough = 73,
        ChangeLanguage = 80
    }

}
