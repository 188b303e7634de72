/*
 * Checks the streamer's macOS helpers: scan codes turned into key codes and modifier flags, sizes
 * fitted into bounds, values kept in secure storage, permission checks, and virtual displays. The
 * class shares the Streamer collection with the session tests, so xUnit never runs them in
 * parallel. This matters because displays, permissions and environment variables belong to the
 * whole process. Tests that change an environment variable reset it in a finally block.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using CoreGraphics;
using CyveRel.Interfaces;
using CyveRel.Streamer;
using Stride.Core.Mathematics;

namespace CyveRel.Tests;

/// <summary>
/// The streamer's helpers on the macOS stand-in (stubs/MacOS): one class, since the stand-in's
/// displays and permissions are the process's.
/// </summary>
[Collection("Streamer")]
public class StreamerHelperTests
{
    [Fact]
    public void ScanCodesMapToMacKeysAndModifiers()
    {
        Assert.Equal(KeyCode.A, ScanCodes.A.ToKeyCode());
        Assert.Equal(KeyCode.Return, ScanCodes.Enter.ToKeyCode());
        Assert.Equal(KeyCode.ForwardDelete, ScanCodes.ForwardDelete.ToKeyCode());
        // Modifier keys have no key code of their own, so LeftShift gives None. Modifiers come out
        // only through ToKeyboardFlags, and an ordinary key gives no flags.
        Assert.Equal(KeyCode.None, ScanCodes.LeftShift.ToKeyCode());
        Assert.Equal(CGEventFlags.Alternate, ScanCodes.RightAlt.ToKeyboardFlags());
        Assert.Equal(CGEventFlags.Command, ScanCodes.LeftWindows.ToKeyboardFlags());
        Assert.Equal(CGEventFlags.None, ScanCodes.A.ToKeyboardFlags());
        Assert.True(ScanCodes.F11.ToKeyCode().IsFunctionKey());
    }

    [Fact]
    public void SizesFitWithoutUpscaling()
    {
        // Fit scales down and keeps the aspect ratio. 3840×2160 into 1920×1200 is limited by
        // width, at scale 0.5, giving 1920×1080. A size already inside, 1280×720, stays as it is.
        // A pixel budget of 1920·1080 gives the same result. Fitting into a rectangle also centres
        // the result: (1200-1080)/2 = 60 from the top.
        Assert.Equal(new Size2(1920, 1080), new Size2(3840, 2160).Fit(new Size2(1920, 1200)));
        Assert.Equal(new Size2(1280, 720), new Size2(1280, 720).Fit(new Size2(1920, 1200)));
        Assert.Equal(new Size2(1920, 1080), new Size2(3840, 2160).Fit(1920 * 1080));
        Assert.Equal(new RectangleF(0, 60, 1920, 1080), new Size2(3840, 2160).Fit(new RectangleF(0, 0, 1920, 1200)));
    }

    [Fact]
    public void SecureStorageKeepsValuesInTheKeychain()
    {
        var keychain = Path.Combine(Path.GetTempPath(), $"keychain-{Environment.ProcessId}.json");
        var streamerKeychain = Environment.GetEnvironmentVariable("CYVEREL_KEYCHAIN");
        // Pointing CYVEREL_KEYCHAIN at a file for this process keeps the test off the store the
        // session fixture uses. The earlier value is put back in finally.
        Environment.SetEnvironmentVariable("CYVEREL_KEYCHAIN", keychain);
        try
        {
            SecureStorage.Set("MetaID", "alice");
            SecureStorage.Set("PicoID", "carol");
            // Setting a key again replaces only that key's value. An empty string later reads back
            // as empty, and the other key stays unchanged.
            SecureStorage.Set("MetaID", "bob");
            Assert.Equal("bob", SecureStorage.Get("MetaID"));
            Assert.Equal("carol", SecureStorage.Get("PicoID"));

            SecureStorage.Set("MetaID", string.Empty);
            Assert.Equal(string.Empty, SecureStorage.Get("MetaID"));
            Assert.Equal("carol", SecureStorage.Get("PicoID"));
        }
        finally
        {
            File.Delete(keychain);
            Environment.SetEnvironmentVariable("CYVEREL_KEYCHAIN", streamerKeychain);
        }
    }

    [Fact]
    public void PermissionsAreCheckedAndGrantedWhenRequested()
    {
        // The variable is set in the native environment and lists the permissions to deny. The
        // Request calls must then turn screen capture and accessibility to granted, while the
        // microphone is only checked.
        NativeEnvironment.Set("CYVEREL_MAC_DENY", "screen,accessibility,microphone");
        try
        {
            Assert.False(PermissionsHelper.CheckScreenCapture());
            Assert.False(PermissionsHelper.CheckAccessibility());
            Assert.False(PermissionsHelper.CheckAudioCapture());

            PermissionsHelper.RequestScreenCapture();
            PermissionsHelper.RequestAccessibility();

            Assert.True(PermissionsHelper.CheckScreenCapture());
            Assert.True(PermissionsHelper.CheckAccessibility());
        }
        finally
        {
            // The variable is cleared rather than restored, so later tests run with nothing
            // denied.
            NativeEnvironment.Set("CYVEREL_MAC_DENY", string.Empty);
        }
    }

    [Fact]
    public async Task VirtualDisplaysJoinAndLeaveTheDisplayList()
    {
        // The watcher is initialized before changes are counted, so adding one display must raise
        // exactly one change event.
        DisplaySettingsWatcher.Initialize();
        var changes = 0;
        DisplaySettingsWatcher.DisplaySettingsChanged += (sender, e) => changes++;
        var before = ActiveDisplays();

        // Adding a display is awaited with a 4-second limit. Remove is synchronous, and the count
        // is back to the starting value right after it.
        await VirtualDisplayHelper.AddAsync().WaitAsync(TimeSpan.FromSeconds(4));
        Assert.Equal(before + 1, ActiveDisplays());
        Assert.Equal(1, changes);

        VirtualDisplayHelper.Remove();
        Assert.Equal(before, ActiveDisplays());
    }

    private static unsafe int ActiveDisplays()
    {
        // With a null buffer the call only reports how many displays are active. 64 is passed as
        // the capacity.
        CyveRel.Streamer.CoreGraphics.CGGetActiveDisplayList(64, null, out var count);
        return count;
    }
}
