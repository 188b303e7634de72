// Stand-in for the macOS SDK (VideoToolbox): a compression session that hands H.264 on to Debian's
// libx264 (native/videotoolbox.c) and calls back with length-prefixed NAL units and their parameter
// sets, as a Mac's encoder does. Other codecs answer kVTCouldNotFindVideoEncoderErr, as a Mac without
// them would: Create returns null.
using System.Runtime.InteropServices;
using CoreMedia;
using CoreVideo;
using Foundation;

namespace VideoToolbox
{
    /// <summary>
    /// Create makes a session only for H.264 with positive sizes. PrepareToEncodeFrames, which
    /// EncodeFrame also calls, opens the native encoder once at the rounded ExpectedFrameRate,
    /// sends it the bitrate and reads its two parameter sets into the format description.
    /// SetProperty keeps the bitrate and the first data-rate limit over the second, and pushes both
    /// to an encoder that is already open. EncodeFrame encodes the buffer's two planes into a
    /// shared 1 MiB buffer under the lock. Zero bytes give no callback, and a negative count gives
    /// an error callback.
    /// </summary>
    public enum VTStatus { Ok = 0, CouldNotFindVideoEncoder = -12908, Parameter = -12902, PropertyNotSupported = -12900 }

    [Flags]
    public enum VTEncodeInfoFlags : uint { Asynchronous = 1, FrameDropped = 2 }

    public enum VTProfileLevel { H264HighAutoLevel, HevcMainAutoLevel, HevcMain10AutoLevel }

    public delegate void VTCompressionOutputCallback(IntPtr sourceFrame, VTStatus status, VTEncodeInfoFlags flags, CMSampleBuffer? buffer);

    public class VTVideoEncoderSpecification
    {
        public bool EnableHardwareAcceleratedVideoEncoder { get; set; }
        public bool RequireHardwareAcceleratedVideoEncoder { get; set; }
    }

    public class VTCompressionProperties
    {
        public bool RealTime { get; set; }
        public bool AllowFrameReordering { get; set; }
        public bool AllowTemporalCompression { get; set; }
        public bool MaximizePowerEfficiency { get; set; }
        public double ExpectedFrameRate { get; set; }
        public bool AllowOpenGop { get; set; }
        public int MaxFrameDelayCount { get; set; }
        public VTProfileLevel ProfileLevel { get; set; }
    }

    public static class VTCompressionPropertyKey
    {
        public static NSString AverageBitRate { get; } = new NSString("AverageBitRate");
        public static NSString ConstantBitRate { get; } = new NSString("ConstantBitRate");
        public static NSString DataRateLimits { get; } = new NSString("DataRateLimits");
    }

    public static class VTEncodeFrameOptionKey
    {
        public static NSString ForceKeyFrame { get; } = new NSString("ForceKeyFrame");
    }

    public class VTCompressionSession : NSObject
    {
        private const string Library = "libcyverel_macos";
        private readonly object _lock = new();
        private readonly VTCompressionOutputCallback _callback;
        private readonly int _width, _height;
        private IntPtr _encoder;
        private CMVideoFormatDescription? _format;
        private int _bitrate = 10_000_000, _byteLimit;
        private byte[] _output = new byte[1 << 20];

        [DllImport(Library)] private static extern IntPtr cyverel_vt_create(int width, int height, int fps);
        [DllImport(Library)] private static extern int cyverel_vt_set_bitrate(IntPtr session, int bitsPerSecond, int bytesPerSecond);
        [DllImport(Library)] private static extern int cyverel_vt_parameter_set(IntPtr session, int index, byte[]? output, int capacity);
        [DllImport(Library)] private static extern int cyverel_vt_encode(IntPtr session, IntPtr luma, int lumaStride, IntPtr chroma, int chromaStride, long pts, int forceKeyFrame, byte[] output, int capacity, out int isKeyFrame);
        [DllImport(Library)] private static extern void cyverel_vt_destroy(IntPtr session);

        private VTCompressionSession(int width, int height, VTCompressionOutputCallback callback)
        {
            _width = width;
            _height = height;
            _callback = callback;
        }

        public VTCompressionProperties Properties { get; private set; } = new VTCompressionProperties();

        public static VTCompressionSession? Create(int width, int height, CMVideoCodecType codecType, VTCompressionOutputCallback compressionOutputCallback, VTVideoEncoderSpecification? encoderSpecification = null)
        {
            if (codecType != CMVideoCodecType.H264 || width <= 0 || height <= 0)
                return null;
            return new VTCompressionSession(width, height, compressionOutputCallback);
        }

        public VTStatus SetCompressionProperties(VTCompressionProperties properties)
        {
            // The properties are only stored: ExpectedFrameRate is read once when the encoder
            // opens, and the others have no effect, whereas the real call applies each to the
            // session.
            Properties = properties;
            return VTStatus.Ok;
        }

        public VTStatus SetProperty(NSString key, NSObject value)
        {
            lock (_lock)
            {
                if (key.Equals(VTCompressionPropertyKey.AverageBitRate) || key.Equals(VTCompressionPropertyKey.ConstantBitRate))
                    _bitrate = ((NSNumber)value).Int32Value;
                else if (key.Equals(VTCompressionPropertyKey.DataRateLimits) && value is NSArray limits && limits.Count == 2)
                    _byteLimit = (int)(((NSNumber)limits[0]!).DoubleValue / ((NSNumber)limits[1]!).DoubleValue);
                else
                    return VTStatus.PropertyNotSupported;
                if (_encoder != IntPtr.Zero)
                    cyverel_vt_set_bitrate(_encoder, _bitrate, _byteLimit);
                return VTStatus.Ok;
            }
        }

        public VTStatus PrepareToEncodeFrames()
        {
            lock (_lock)
            {
                if (_encoder != IntPtr.Zero)
                    return VTStatus.Ok;
                _encoder = cyverel_vt_create(_width, _height, (int)Math.Round(Properties.ExpectedFrameRate));
                if (_encoder == IntPtr.Zero)
                    return VTStatus.CouldNotFindVideoEncoder;
                cyverel_vt_set_bitrate(_encoder, _bitrate, _byteLimit);
                var sets = new byte[2][];
                for (var i = 0; i < 2; i++)
                {
                    sets[i] = new byte[cyverel_vt_parameter_set(_encoder, i, null, 0)];
                    cyverel_vt_parameter_set(_encoder, i, sets[i], sets[i].Length);
                }
                _format = new CMVideoFormatDescription(CMVideoCodecType.H264, _width, _height, sets);
                return VTStatus.Ok;
            }
        }

        /// <summary>
        /// Encodes at once and calls back on the calling thread.
        /// </summary>
        public VTStatus EncodeFrame(CVImageBuffer imageBuffer, CMTime presentationTimestamp, CMTime duration, NSDictionary? frameProperties, nint sourceFrame, out VTEncodeInfoFlags infoFlags)
        {
            infoFlags = 0;
            if (PrepareToEncodeFrames() != VTStatus.Ok || imageBuffer is not CVPixelBuffer picture || picture.Width != _width || picture.Height != _height)
                return VTStatus.Parameter;
            var forceKeyFrame = frameProperties?.ObjectForKey(VTEncodeFrameOptionKey.ForceKeyFrame) is NSNumber { BoolValue: true };
            int length, isKeyFrame;
            lock (_lock)
            {
                if (_encoder == IntPtr.Zero)
                    return VTStatus.Parameter;
                length = cyverel_vt_encode(_encoder, picture.GetBaseAddress(0), (int)picture.GetBytesPerRowOfPlane(0), picture.GetBaseAddress(1), (int)picture.GetBytesPerRowOfPlane(1), presentationTimestamp.Value, forceKeyFrame ? 1 : 0, _output, _output.Length, out isKeyFrame);
            }
            if (length < 0)
            {
                _callback(sourceFrame, VTStatus.Parameter, 0, null);
                return VTStatus.Parameter;
            }
            if (length == 0)
                return VTStatus.Ok;
            using var buffer = CMSampleBuffer.CreateWithData(_output, length, _format, isKeyFrame != 0, presentationTimestamp);
            _callback(sourceFrame, VTStatus.Ok, 0, buffer);
            return VTStatus.Ok;
        }

        protected override void Dispose(bool disposing)
        {
            lock (_lock)
            {
                if (_encoder != IntPtr.Zero)
                    cyverel_vt_destroy(_encoder);
                _encoder = IntPtr.Zero;
            }
        }
    }
}
