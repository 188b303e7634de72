// Stand-in for the streamer's binding of CoreGraphics' private CGVirtualDisplay classes
// (CyveRel.Streamer.Bindings): a virtual display joins the native stand-in's display list once its
// settings are applied, leaves it when disposed, and the change is announced as on a Mac.
using AppKit;
using CoreFoundation;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace CyveRel.Streamer.Bindings
{
    public class CGVirtualDisplayMode : NSObject
    {
        public CGVirtualDisplayMode(int width, int height, double refreshRate)
        {
            Width = width;
            Height = height;
            RefreshRate = refreshRate;
        }

        public int Width { get; }
        public int Height { get; }
        public double RefreshRate { get; }
    }

    public class CGVirtualDisplayDescriptor : NSObject
    {
        public int VendorID { get; set; }
        public int SerialNum { get; set; }
        public int SerialNumber { get; set; }
        public string Name { get; set; } = string.Empty;
        public int MaxPixelsWide { get; set; }
        public int MaxPixelsHigh { get; set; }
        public CGSize SizeInMillimeters { get; set; }
        public DispatchQueue? Queue { get; set; }
    }

    public class CGVirtualDisplaySettings : NSObject
    {
        public CGVirtualDisplayMode[] Modes { get; set; } = Array.Empty<CGVirtualDisplayMode>();
        public uint HiDPI { get; set; }
    }

    public class CGVirtualDisplay : NSObject
    {
        private readonly CGVirtualDisplayDescriptor _descriptor;

        public CGVirtualDisplay(CGVirtualDisplayDescriptor descriptor) => _descriptor = descriptor;

        /// <summary>
        /// Zero until settings are applied.
        /// </summary>
        public int DisplayID { get; private set; }

        /// <summary>
        /// Takes the first mode that fits the descriptor's largest size.
        /// </summary>
        public bool ApplySettings(CGVirtualDisplaySettings settings)
        {
            var mode = settings.Modes.FirstOrDefault(m => m.Width <= _descriptor.MaxPixelsWide && m.Height <= _descriptor.MaxPixelsHigh);
            if (mode is null)
                return false;
            if (DisplayID == 0)
                DisplayID = Native.cyverel_display_add(_descriptor.Name, mode.Width, mode.Height, mode.RefreshRate);
            if (DisplayID == 0)
                return false;
            NSNotificationCenter.DefaultCenter.PostNotificationName((string)NSApplication.DidChangeScreenParametersNotification, null);
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            if (DisplayID == 0)
                return;
            Native.cyverel_display_remove(DisplayID);
            DisplayID = 0;
            NSNotificationCenter.DefaultCenter.PostNotificationName((string)NSApplication.DidChangeScreenParametersNotification, null);
        }
    }
}
