/*
 * Shows the state of three macOS permissions (screen capture, audio capture and accessibility) and
 * lets the user request each one. A timer started in ViewDidLoad fires every second on a pool
 * thread, moves to the main thread and re-reads all three through PermissionsHelper. Each property
 * updates its image and hides its request button only when its value changes. The timer is
 * disposed in ViewDidDisappear, and the dismiss action ends the modal session and closes the
 * window.
 */
using System;
using System.Threading;
using AppKit;
using Foundation;
using ObjCRuntime;

namespace CyveRel.Streamer;

[Register("PermissionsViewController")]
public class PermissionsViewController : NSViewController
{
    /// <summary>
    /// Shared across instances: a granted permission shows the checkmark, a missing one the
    /// disabled image.
    /// </summary>
    private static readonly NSImage _disabledImage = NSImage.ImageNamed("Disabled");
    private static readonly NSImage _checkmarkImage = NSImage.ImageNamed("Checkmark");

    private Timer? _timer;
    /// <summary>
    /// All three start false, so a permission still missing on the first poll leaves its views as
    /// the nib set them.
    /// </summary>
    private bool _screenCapture;
    private bool _audioCapture;
    private bool _accessibility;

    [Outlet]
    private NSButton btnAccessibility { get; set; }

    [Outlet]
    private NSButton btnAudioCapture { get; set; }

    [Outlet]
    private NSButton btnScreenCapture { get; set; }

    [Outlet]
    private NSImageView imgAccessibility { get; set; }

    [Outlet]
    private NSImageView imgAudioCapture { get; set; }

    [Outlet]
    private NSImageView imgScreenCapture { get; set; }

    public bool ScreenCapture
    {
        get
        {
            return _screenCapture;
        }
        set
        {
            if (value != _screenCapture)
            {
                _screenCapture = value;
                imgScreenCapture.Image = (value ? _checkmarkImage : _disabledImage);
                // Once the permission is granted the request button is hidden; it reappears if a
                // later poll reads false.
                btnScreenCapture.Hidden = value;
            }
        }
    }

    public bool AudioCapture
    {
        get
        {
            return _audioCapture;
        }
        set
        {
            if (value != _audioCapture)
            {
                _audioCapture = value;
                imgAudioCapture.Image = (value ? _checkmarkImage : _disabledImage);
                btnAudioCapture.Hidden = value;
            }
        }
    }

    public bool Accessibility
    {
        get
        {
            return _accessibility;
        }
        set
        {
            if (value != _accessibility)
            {
                _accessibility = value;
                imgAccessibility.Image = (value ? _checkmarkImage : _disabledImage);
                btnAccessibility.Hidden = value;
            }
        }
    }

    protected PermissionsViewController(NativeHandle handle)
        : base(handle)
    {
    }

    public override void ViewDidLoad()
    {
        base.ViewDidLoad();
        // Created without a due time, so it does not fire until Change arms it: first after one
        // second, then every second.
        _timer = new Timer(OnTimerCallback);
        _timer.Change(1000, 1000);
    }

    public override void ViewDidDisappear()
    {
        base.ViewDidDisappear();
        _timer?.Dispose();
    }

    private void OnTimerCallback(object? state)
    {
        // Timer callbacks run on a thread-pool thread, and AppKit views must be touched on the
        // main thread, so the updates are queued there.
        NSApplication.SharedApplication.BeginInvokeOnMainThread(delegate
        {
            ScreenCapture = PermissionsHelper.CheckScreenCapture();
            AudioCapture = PermissionsHelper.CheckAudioCapture();
            Accessibility = PermissionsHelper.CheckAccessibility();
        });
    }

    [Action("OnAccessibilityClick:")]
    private void OnAccessibilityClick(NSObject sender)
    {
        PermissionsHelper.RequestAccessibility();
    }

    [Action("OnAudioCaptureClick:")]
    private void OnAudioCaptureClick(NSObject sender)
    {
        PermissionsHelper.RequestAudioCapture();
    }

    [Action("OnDismissClick:")]
    private void OnDismissClick(NSObject sender)
    {
        // Ends the modal loop before closing the window.
        NSApplication.SharedApplication.StopModal();
        View.Window.Close();
    }

    [Action("OnScreenCaptureClick:")]
    private void OnScreenCaptureClick(NSObject sender)
    {
        PermissionsHelper.RequestScreenCapture();
    }

    private void ReleaseDesignerOutlets()
    {
        // Disposes each outlet's native wrapper and clears the reference; the null checks let this
        // run more than once.
        if (btnAccessibility != null)
        {
            btnAccessibility.Dispose();
            btnAccessibility = null!;
        }
        if (btnAudioCapture != null)
        {
            btnAudioCapture.Dispose();
            btnAudioCapture = null!;
        }
        if (btnScreenCapture != null)
        {
            btnScreenCapture.Dispose();
            btnScreenCapture = null!;
        }
        if (imgAccessibility != null)
        {
            imgAccessibility.Dispose();
            imgAccessibility = null!;
        }
        if (imgAudioCapture != null)
        {
            imgAudioCapture.Dispose();
            imgAudioCapture = null!;
        }
        if (imgScreenCapture != null)
        {
            imgScreenCapture.Dispose();
            imgScreenCapture = null!;
        }
    }
}
