/*
 * Checks and requests the macOS privacy permissions used by the streamer: screen capture,
 * microphone and accessibility. When HasMacOSBigSur holds, screen capture uses the CoreGraphics
 * preflight and request functions directly. Otherwise access is inferred from whether other apps'
 * window names can be read, and the prompt is raised by briefly creating a display stream.
 * Accessibility goes through AXIsProcessTrustedWithOptions, with the prompt option false for
 * checking and true for requesting. Microphone status comes from AVCaptureDevice, and requesting
 * it opens the privacy pane in System Settings.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using AppKit;
using AVFoundation;
using CoreFoundation;
using CoreGraphics;
using CoreVideo;
using Foundation;
using ObjCRuntime;

namespace CyveRel.Streamer
{
    public static class PermissionsHelper
    {
        private const string CoreGraphicsLib = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
        private const string AppServicesLib = "/System/Library/Frameworks/ApplicationServices.framework/Versions/Current/ApplicationServices";

        /// <summary>
        /// Managed shape of the frame callback; the proxy form adds the block pointer that native
        /// code passes first.
        /// </summary>
        private delegate void CGDisplayStreamFrameAvailableHandler(int status, long displayTime, IntPtr frameSurface, IntPtr updateRef);

        private delegate void CGDisplayStreamFrameAvailableHandlerProxy(IntPtr blockLiteral, int status, long displayTime, IntPtr frameSurface, IntPtr updateRef);

        private const int kCGWindowListOptionOnScreenOnly = 1;

        /// <summary>
        /// Kept in a static field so the delegate stays alive for as long as native code may call
        /// it.
        /// </summary>
        private static readonly CGDisplayStreamFrameAvailableHandlerProxy _staticFrameAvailableHandler = StaticStreamCreateHandler;
        private static readonly NSString kCGWindowName = new NSString("kCGWindowName");
        private static readonly NSString kCGWindowOwnerPID = new NSString("kCGWindowOwnerPID");
        /// <summary>
        /// Option dictionaries for AXIsProcessTrustedWithOptions that differ only in the prompt
        /// flag.
        /// </summary>
        private static readonly NSDictionary _trueDictionary = NSDictionary.FromObjectAndKey(NSObject.FromObject(true), new NSString("AXTrustedCheckOptionPrompt"));
        private static readonly NSDictionary _falseDictionary = NSDictionary.FromObjectAndKey(NSObject.FromObject(false), new NSString("AXTrustedCheckOptionPrompt"));

        [DllImport(CoreGraphicsLib, EntryPoint = "CGPreflightScreenCaptureAccess")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool CGPreflightScreenCaptureAccess();

        [DllImport(CoreGraphicsLib, EntryPoint = "CGRequestScreenCaptureAccess")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool CGRequestScreenCaptureAccess();

        [DllImport(AppServicesLib, EntryPoint = "AXIsProcessTrustedWithOptions")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool AXIsProcessTrustedWithOptions(IntPtr options);

        [DllImport(AppServicesLib, EntryPoint = "CGWindowListCopyWindowInfo")]
        private static extern IntPtr CGWindowListCopyWindowInfo(int option, int relativeToWindow);

        /// <summary>From <see href="https://developer.apple.com/documentation/coregraphics/1454089-cgdisplaystreamcreatewithdispatchqueu"/> and <see href="https://developer.apple.com/documentation/coregraphics/cgdisplaystreamframeavailablehandler"/></summary>
        [DllImport(CoreGraphicsLib, EntryPoint = "CGDisplayStreamCreate")]
        private static extern IntPtr CGDisplayStreamCreate(int display, int outputWidth, int outputHeight, CVPixelFormatType pixelFormat, IntPtr properties, ref BlockLiteral handler);

        /// <summary>
        /// Without the preflight call, the code treats a named on-screen window owned by another
        /// process, other than the Dock, as proof that capture is allowed.
        /// </summary>
        public static bool CheckScreenCapture()
        {
            if (Environment.OSVersion.HasMacOSBigSur())
            {
                return CGPreflightScreenCaptureAccess();
            }
            else
            {
                int currentPId = NSRunningApplication.CurrentApplication.ProcessIdentifier;
                // The copied array belongs to the caller, so the finally block releases it even on
                // an early return.
                IntPtr windowData = CGWindowListCopyWindowInfo(kCGWindowListOptionOnScreenOnly, 0 /*kCGNullWindowID*/);
                try
                {
                    var size = CoreFoundation.CFArrayGetCount(windowData);
                    for (int index = 0; index < size; ++index)
                    {
                        var windowDictionary = Runtime.GetNSObject<NSDictionary>(CoreFoundation.CFArrayGetValueAtIndex(windowData, index));
                        var windowName = windowDictionary.ObjectForKey(kCGWindowName) as NSString;
                        var ownerPId = (windowDictionary.ObjectForKey(kCGWindowOwnerPID) as NSNumber).Int32Value;

                        // Skips this process's own windows and windows with no name or a blank
                        // name.
                        if (currentPId != ownerPId && windowName != null && !string.IsNullOrWhiteSpace(windowName.ToString()))
                        {
                            var app = NSRunningApplication.GetRunningApplication(ownerPId);
                            if (app != null)
                            {
                                var exeName = app.ExecutableUrl.LastPathComponent;
                                // Windows owned by the Dock do not count as evidence of access.
                                if (!string.IsNullOrWhiteSpace(exeName) && !exeName.Equals("Dock", StringComparison.Ordinal))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                    return false;
                }
                finally
                {
                    CoreFoundation.CFRelease(windowData);
                }
            }
        }

        public static void RequestScreenCapture()
        {
            if (Environment.OSVersion.HasMacOSBigSur())
            {
                //Binding is broken for CGRequestScreenCaptureAccess https://github.com/xamarin/macios/issues/8925
                CGRequestScreenCaptureAccess();
            }
            else
            {
                //This should be fine. Extension info: https://github.com/xamarin/xamarin-macios/wiki/Objective-C-Block-Pointers
                BlockLiteral blockLiteral = new BlockLiteral();
                // The handler does nothing; creating a 1x1 stream on the main display is what this
                // path relies on, and the stream is released at once.
                Action <CGDisplayStreamFrameAvailableHandler> action = new Action<CGDisplayStreamFrameAvailableHandler>(_ => {});
                blockLiteral.SetupBlock(_staticFrameAvailableHandler, action);
                IntPtr stream = CGDisplayStreamCreate(CGDisplay.MainDisplayID, 1, 1, CVPixelFormatType.CV32BGRA, IntPtr.Zero, ref blockLiteral);
                if (stream != IntPtr.Zero)
                {
                    CoreFoundation.CFRelease(stream);
                }
                blockLiteral.Dispose();
            }
        }

        public static bool CheckAudioCapture()
        {
            var status = AVCaptureDevice.GetAuthorizationStatus(AVAuthorizationMediaType.Audio);
            // NotDetermined counts as granted, so this check passes before the user has ever been
            // asked.
            return status == AVAuthorizationStatus.Authorized || status == AVAuthorizationStatus.NotDetermined;
        }

        public static void RequestAudioCapture()
        {
            // Uses the open command to show the microphone privacy pane; the process handle is
            // disposed without waiting for it to finish.
            Process.Start(new ProcessStartInfo("/usr/bin/open", "\"x-apple.systempreferences:com.apple.preference.security?Privacy_Microphone\"")).Dispose();
        }

        public static bool CheckAccessibility()
        {
            // With the prompt flag false, this only queries trust and shows no dialog.
            return AXIsProcessTrustedWithOptions(_falseDictionary.Handle);
        }

        public static void RequestAccessibility()
        {
            // The result is ignored; with the prompt flag true, the system may show its
            // accessibility dialog.
            AXIsProcessTrustedWithOptions(_trueDictionary.Handle);
        }

        [MonoPInvokeCallback(typeof(CGDisplayStreamFrameAvailableHandlerProxy))]
        private static void StaticStreamCreateHandler(IntPtr block, int status, long displayTime, IntPtr frameSurface, IntPtr updateRef)
        {
            // Looks up the managed delegate stored in the block and calls it; a missing target
            // does nothing.
            BlockLiteral.GetTarget<CGDisplayStreamFrameAvailableHandler>(block)?.Invoke(status, displayTime, frameSurface, updateRef);
        }
    }
}
