/*
 * Declares P/Invoke bindings to macOS display functions in ApplicationServices, CoreGraphics and
 * the private SkyLight framework, covering listing displays, reading and switching display modes,
 * mirroring, and rotation. Mirroring is a transaction: CGBeginDisplayConfiguration yields a config
 * handle, CGConfigureDisplayMirrorOfDisplay edits it, and CGCompleteDisplayConfiguration applies
 * it with a CGConfigureOption. The int results of the list and configuration calls are CGError
 * codes, with 0 meaning success.
 */
using System;
using System.Runtime.InteropServices;
using NLog;
using CyveRel.Interfaces;
using CyveRel.Core;


namespace CyveRel.Streamer {
    public static class CoreGraphics {
        /// <summary>
        /// Sets how long a completed configuration lasts: until this app quits, for the login
        /// session, or saved beyond it.
        /// </summary>
        public enum CGConfigureOption {
            ForAppOnly = 0,
            ForSession = 1,
            Permanently = 2
        }

        /// <summary>
        /// Capacity of the int buffer that callers pass to the display list functions, which write
        /// up to maxDisplays IDs and set displayCount to the number written.
        /// </summary>
        public const int MaxDisplays = 64;

        private const string AppServicesLib =
            "/System/Library/Frameworks/ApplicationServices.framework/Versions/Current/ApplicationServices";
        private const string CoreGraphicsLib = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";

        [DllImport(AppServicesLib)]
        public static extern unsafe int CGGetActiveDisplayList(int maxDisplays, int* activeDisplays,
            out int displayCount);

        [DllImport(CoreGraphicsLib)]
        public static extern unsafe int CGGetOnlineDisplayList(int maxDisplays, int* onlineDisplays,
            out int displayCount);

        /// <summary>
        /// By the Core Foundation Copy rule, the returned mode, or array of modes, belongs to the
        /// caller.
        /// </summary>
        [DllImport(AppServicesLib)]
        public static extern IntPtr CGDisplayCopyDisplayMode(int displayId);

        [DllImport(AppServicesLib)]
        public static extern IntPtr CGDisplayCopyAllDisplayModes(int displayId, IntPtr options);

        [DllImport(AppServicesLib)]
        public static extern int CGDisplaySetDisplayMode(int displayId, IntPtr mode, IntPtr options);

        [DllImport(AppServicesLib)]
        public static extern int CGDisplayModeGetWidth(IntPtr mode);

        [DllImport(AppServicesLib)]
        public static extern int CGDisplayModeGetHeight(IntPtr mode);

        [DllImport(AppServicesLib)]
        public static extern double CGDisplayModeGetRefreshRate(IntPtr displayMode);

        [DllImport(CoreGraphicsLib)]
        public static extern int CGBeginDisplayConfiguration(out IntPtr config);

        [DllImport(CoreGraphicsLib)]
        public static extern int CGConfigureDisplayMirrorOfDisplay(IntPtr config, int display, int mirrorDisplay);

        [DllImport(CoreGraphicsLib)]
        public static extern int CGCompleteDisplayConfiguration(IntPtr config, CGConfigureOption option);

        [DllImport(CoreGraphicsLib)]
        public static extern int CGDisplaySetDisplayRotation(int displayId, double rotation);

        [DllImport(SkyLightLib)]
        public static extern int SLSMainConnectionID();

        [DllImport(SkyLightLib)]
        public static extern int SLSSetDisplayRotation(int connection, int displayId, int degrees);

        /// <summary>
        /// Overload without a connection ID: the native function takes one first, so this passes the main connection's.
        /// </summary>
        public static int SLSSetDisplayRotation(int displayId, int degrees) => SLSSetDisplayRotation(SLSMainConnectionID(), displayId, degrees);

        private const string SkyLightLib = "/System/Library/PrivateFrameworks/SkyLight.framework/SkyLight";
    }


}
