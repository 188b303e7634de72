// Stand-in for the macOS SDK (CoreMedia, CoreVideo): sample buffers holding either a picture (an NV12
// pixel buffer) or bytes (a block buffer), times, and the video format description that carries an
// encoder's parameter sets. A sample buffer's handle is a native stand-in object with its attachments.
using System.Runtime.InteropServices;
using CoreVideo;
using Foundation;
using ObjCRuntime;

namespace CoreMedia
{
    public enum CMVideoCodecType : uint { H264 = 0x61766331, HEVC = 0x68766331, JPEG = 0x6a706567 }

    public enum CMFormatDescriptionError { None = 0, InvalidParameter = -12710, AllocationFailed = -12711, ValueNotAvailable = -12718 }

    public enum CMBlockBufferError { None = 0, StructureAllocationFailed = -12700, BadOffsetParameter = -12703 }

    [Flags]
    public enum CMBlockBufferFlags : uint { AssureMemoryNow = 1, AlwaysCopyData = 2 }

    public struct CMTime
    {
        public static readonly CMTime Invalid = new CMTime { Value = 0, TimeScale = 0 };

        public CMTime(long value, int timescale)
        {
            Value = value;
            TimeScale = timescale;
        }

        public long Value { get; set; }
        public int TimeScale { get; set; }
        public bool IsInvalid => TimeScale == 0;
        public double Seconds => TimeScale == 0 ? double.NaN : (double)Value / TimeScale;
    }

    /// <summary>
    /// Bytes in unmanaged memory, always contiguous.
    /// </summary>
    public class CMBlockBuffer : NSObject
    {
        private IntPtr _data;

        internal CMBlockBuffer(byte[] bytes, int length)
        {
            _data = Marshal.AllocHGlobal(Math.Max(length, 1));
            Marshal.Copy(bytes, 0, _data, length);
            DataLength = (nuint)length;
        }

        public nuint DataLength { get; }

        public bool IsRangeContiguous(nuint offset, nuint length) => true;

        /// <summary>
        /// The offset, length, flags and allocator are ignored in this stub and the whole source is
        /// copied, unlike CoreMedia, which copies only the requested range.
        /// </summary>
        public static CMBlockBuffer? CreateContiguous(CMBlockBuffer source, object? allocator, nuint offset, nuint length, CMBlockBufferFlags flags, out CMBlockBufferError error)
        {
            error = CMBlockBufferError.None;
            var bytes = new byte[(int)source.DataLength];
            Marshal.Copy(source._data, bytes, 0, bytes.Length);
            return new CMBlockBuffer(bytes, bytes.Length);
        }

        public CMBlockBufferError GetDataPointer(nuint offset, out nuint lengthAtOffset, out nuint totalLength, ref IntPtr dataPointer)
        {
            if (offset > DataLength)
            {
                lengthAtOffset = totalLength = 0;
                return CMBlockBufferError.BadOffsetParameter;
            }
            dataPointer = _data + (nint)offset;
            lengthAtOffset = DataLength - offset;
            totalLength = DataLength;
            return CMBlockBufferError.None;
        }

        protected override void Dispose(bool disposing)
        {
            var data = Interlocked.Exchange(ref _data, IntPtr.Zero);
            if (data != IntPtr.Zero)
                Marshal.FreeHGlobal(data);
        }

        ~CMBlockBuffer() => Dispose(false);
    }

    public class CMFormatDescription : NSObject { }

    public class CMVideoFormatDescription : CMFormatDescription
    {
        private readonly byte[][] _parameterSets;

        internal CMVideoFormatDescription(CMVideoCodecType codec, int width, int height, byte[][] parameterSets)
        {
            Codec = codec;
            Width = width;
            Height = height;
            _parameterSets = parameterSets;
        }

        public CMVideoCodecType Codec { get; }
        public int Width { get; }
        public int Height { get; }

        public byte[]? GetH264ParameterSet(nuint index, out nuint parameterSetCount, out int nalUnitHeaderLength, out CMFormatDescriptionError error)
        {
            return GetParameterSet(CMVideoCodecType.H264, index, out parameterSetCount, out nalUnitHeaderLength, out error);
        }

        public byte[]? GetHevcParameterSet(nuint index, out nuint parameterSetCount, out int nalUnitHeaderLength, out CMFormatDescriptionError error)
        {
            return GetParameterSet(CMVideoCodecType.HEVC, index, out parameterSetCount, out nalUnitHeaderLength, out error);
        }

        private byte[]? GetParameterSet(CMVideoCodecType codec, nuint index, out nuint parameterSetCount, out int nalUnitHeaderLength, out CMFormatDescriptionError error)
        {
            parameterSetCount = (nuint)_parameterSets.Length;
            // The NAL unit header length is always 4 in this stub, while CoreMedia reports the
            // length recorded in the format description.
            nalUnitHeaderLength = 4;
            error = codec != Codec || (int)index >= _parameterSets.Length ? CMFormatDescriptionError.InvalidParameter : CMFormatDescriptionError.None;
            return error == CMFormatDescriptionError.None ? _parameterSets[(int)index] : null;
        }
    }

    public class CMSampleBuffer : NSObject
    {
        private readonly CVImageBuffer? _image;
        private readonly CMBlockBuffer? _data;
        private readonly CMFormatDescription? _format;
        private IntPtr _native;

        private CMSampleBuffer(IntPtr native, CVImageBuffer? image, CMBlockBuffer? data, CMFormatDescription? format, CMTime presentationTimeStamp)
            : base(native)
        {
            _native = native;
            _image = image;
            _data = data;
            _format = format;
            PresentationTimeStamp = presentationTimeStamp;
        }

        /// <summary>
        /// A captured picture.
        /// </summary>
        public static CMSampleBuffer CreateForImageBuffer(CVImageBuffer image, CMTime presentationTimeStamp)
        {
            return new CMSampleBuffer(ObjCRuntime.Native.cyverel_sample_buffer_create(0), image.Retain(), null, null, presentationTimeStamp);
        }

        /// <summary>
        /// Bytes: encoded video (with its format and whether it is a sync frame) or audio.
        /// </summary>
        public static CMSampleBuffer CreateWithData(byte[] bytes, int length, CMFormatDescription? format, bool syncFrame, CMTime presentationTimeStamp)
        {
            return new CMSampleBuffer(ObjCRuntime.Native.cyverel_sample_buffer_create(syncFrame ? 0 : 1), null, new CMBlockBuffer(bytes, length), format, presentationTimeStamp);
        }

        public CMTime PresentationTimeStamp { get; }
        public bool DataIsReady => true;
        public bool IsValid => _native != IntPtr.Zero;

        public CVImageBuffer? GetImageBuffer() => _image?.Retain();

        public CMBlockBuffer? GetDataBuffer() => _data;

        public CMVideoFormatDescription? GetVideoFormatDescription() => _format as CMVideoFormatDescription;


        protected override void Dispose(bool disposing)
        {
            var native = Interlocked.Exchange(ref _native, IntPtr.Zero);
            if (native != IntPtr.Zero)
            {
                ObjCRuntime.Native.CFRelease(native);
                _image?.Dispose();
            }
        }

        ~CMSampleBuffer() => Dispose(false);
    }
}

namespace CoreVideo
{
    using System.Runtime.InteropServices;

    public enum CVPixelFormatType : uint { CV32BGRA = 0x42475241, CV420YpCbCr8BiPlanarVideoRange = 0x34323076, CV420YpCbCr8BiPlanarFullRange = 0x34323066 }

    public class CVImageBuffer : NSObject
    {
        private int _references = 1;

        protected CVImageBuffer() { }

        internal CVImageBuffer Retain()
        {
            Interlocked.Increment(ref _references);
            return this;
        }

        protected override void Dispose(bool disposing)
        {
            if (Interlocked.Decrement(ref _references) == 0)
                Release();
        }

        protected virtual void Release() { }
    }

    public enum CVPixelBufferLock : ulong { None = 0, ReadOnly = 1 }

    public enum CVReturn { Success = 0, InvalidArgument = -6661 }

    /// <summary>
    /// An NV12 picture in unmanaged memory: a luma plane and an interleaved chroma plane of half the
    /// height, each row Width bytes.
    /// </summary>
    public class CVPixelBuffer : CVImageBuffer
    {
        private IntPtr _luma, _chroma;

        /// <summary>
        /// This stub always allocates the NV12 planes, whatever the pixel format, so a CV32BGRA
        /// buffer gets no single interleaved plane. In CoreVideo, both the layout and the row
        /// padding follow the format, and GetBytesPerRowOfPlane can exceed the width.
        /// </summary>
        public CVPixelBuffer(nint width, nint height, CVPixelFormatType pixelFormat)
        {
            Width = width;
            Height = height;
            PixelFormatType = pixelFormat;
            _luma = Marshal.AllocHGlobal((IntPtr)(width * height));
            _chroma = Marshal.AllocHGlobal((IntPtr)(width * ((height + 1) / 2)));
        }

        public nint Width { get; }
        public nint Height { get; }
        public CVPixelFormatType PixelFormatType { get; }

        /// <summary>
        /// Locking does nothing in this stub and always returns Success; the plane memory stays
        /// readable and writable at all times.
        /// </summary>
        public CVReturn Lock(CVPixelBufferLock lockFlags) => CVReturn.Success;

        public CVReturn Unlock(CVPixelBufferLock unlockFlags) => CVReturn.Success;

        public IntPtr GetBaseAddress(nint planeIndex) => planeIndex == 0 ? _luma : planeIndex == 1 ? _chroma : IntPtr.Zero;

        public nint GetBytesPerRowOfPlane(nint planeIndex) => planeIndex < 2 ? Width : 0;

        protected override void Release()
        {
            Marshal.FreeHGlobal(Interlocked.Exchange(ref _luma, IntPtr.Zero));
            Marshal.FreeHGlobal(Interlocked.Exchange(ref _chroma, IntPtr.Zero));
        }
    }
}
