/*
 * Encodes captured frames with a VideoToolbox compression session and emits each one as an Annex B
 * byte stream. Encode submits the pixel buffer with a microsecond timestamp and the frame index,
 * plus a forced key-frame option when one was requested; the session then calls
 * OnCompressionOutput, which rewrites the length-prefixed NAL units with start codes into the
 * reused _outputBuffer, puts the cached parameter sets before key frames, and raises FrameEncoded.
 * The parameter sets and prefix length come from the first output's format description, and
 * _disposed is checked at every stage so output after Dispose is dropped.
 */
using CoreFoundation;
using CoreMedia;
using CoreVideo;
using Foundation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using VideoToolbox;
using CyveRel.Core;
using Xenko.Core.Mathematics;

namespace CyveRel.Streamer;

public class VTEncoder : VideoEncoder
{
    /// <summary>
    /// Parameter sets get the four-byte start code, frame NAL units the three-byte one.
    /// </summary>
    private static readonly byte[] StartCode4 = { 0, 0, 0, 1 };
    private static readonly byte[] StartCode3 = { 0, 0, 1 };
    private static readonly NSObject NSTrue = NSObject.FromObject(true);
    private static readonly NSNumber NSOne = NSNumber.FromInt32(1);
    private static readonly NSDictionary ForceKeyFrameProperties = NSDictionary.FromObjectAndKey(NSTrue, VTEncodeFrameOptionKey.ForceKeyFrame);

    private readonly CMVideoCodecType _codec;
    private readonly VTCompressionSession _compression;
    /// <summary>
    /// Reused for every output frame, so the data handed to FrameEncoded is overwritten by the next
    /// frame.
    /// </summary>
    private PinnedBuffer _outputBuffer;
    private int _bitrate;
    /// <summary>
    /// Holds all parameter sets read from the format description, each prefixed with StartCode4;
    /// null until the first output.
    /// </summary>
    private byte[]? _pps;
    /// <summary>
    /// Size of the length prefix before each NAL unit in the encoder's output.
    /// </summary>
    private int _nalHeaderLength;
    private bool _disposed;

    public VTEncoder(Size2 frameSize, int framerate, MacCodec codec, int bitrate)
    {
        _codec = codec.ToCMVideoCodecType();

        var encoderSpecification = new VTVideoEncoderSpecification
        {
            EnableHardwareAcceleratedVideoEncoder = true
        };

        _compression = VTCompressionSession.Create(frameSize.Width, frameSize.Height, _codec, OnCompressionOutput, encoderSpecification);

        // Disallowing frame reordering keeps output in submission order, and RealTime hints
        // real-time encoding.
        var compressionProperties = new VTCompressionProperties
        {
            RealTime = true,
            AllowFrameReordering = false,
            AllowTemporalCompression = true,
            MaximizePowerEfficiency = false,
            ExpectedFrameRate = framerate,
        };

        if(Environment.OSVersion.HasMacOSVentura())
        {
            compressionProperties.AllowOpenGop = true;
        }

        if(codec == MacCodec.AppleH264)
        {
            // With a zero frame delay count the H.264 encoder emits each frame before accepting
            // later ones.
            compressionProperties.MaxFrameDelayCount = 0;
        }
        else if(codec == MacCodec.AppleHEVC10bit)
        {
            // The 10-bit variant differs from plain HEVC only by this Main10 profile, since both
            // map to the same codec type.
            compressionProperties.ProfileLevel = VTProfileLevel.HevcMain10AutoLevel;
        }

        _compression.SetCompressionProperties(compressionProperties);

        // Set before PrepareToEncodeFrames; because _bitrate starts at 0, any nonzero value goes
        // through the setter, while 0 sets no rate property.
        Bitrate = bitrate;

        _compression.PrepareToEncodeFrames();
    }

    public override int Bitrate
    {
        get => _bitrate;
        set
        {
            if(value != _bitrate)
            {
                _bitrate = value;

                var nsValue = NSNumber.FromInt32(value);
                // Ventura and later get a constant bitrate; older systems get an average rate plus
                // a hard cap, e.g. 8,000,000 bit/s caps at 1,000,000 bytes.
                if(Environment.OSVersion.HasMacOSVentura())
                {
                    _compression.SetProperty(VTCompressionPropertyKey.ConstantBitRate, nsValue);
                }
                else
                {
                    _compression.SetProperty(VTCompressionPropertyKey.AverageBitRate, nsValue);
                    // The limit pair is bytes per one second.
                    _compression.SetProperty(VTCompressionPropertyKey.DataRateLimits, NSArray.FromObjects(NSNumber.FromInt32(value / 8), NSOne));
                }
            }
        }
    }

    public override void Encode(long timestampUs, int frameIndex, CMSampleBuffer sampleBuffer)
    {
        // The sample buffer is disposed here on every path, so the caller hands over ownership.
        using(sampleBuffer)
        {
            if(_disposed)
            {
                return;
            }

            using(var pixelBuffer = sampleBuffer.GetImageBuffer())
            {
                if(pixelBuffer == null || _disposed)
                {
                    return;
                }

                // Timescale 1,000,000 keeps the timestamp in microseconds (33,333 gives 0.033333
                // s); frameIndex rides along as the source-frame value returned in the callback,
                // and the key-frame request is consumed only when a frame is actually submitted.
                _compression.EncodeFrame(
                    pixelBuffer,
                    new CMTime(timestampUs, 1000000),
                    CMTime.Invalid,
                    ShouldUseKeyFrame() ? ForceKeyFrameProperties : null,
                    frameIndex,
                    out _
                );
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Flagged first so callbacks still arriving from the session return early.
        _disposed = true;

        _compression.Dispose();

        _outputBuffer.Dispose();
    }

    private void OnCompressionOutput(IntPtr sourceFrame, VTStatus status, VTEncodeInfoFlags flags, CMSampleBuffer? buffer)
    {
        long timestampUs;
        int dataSize;

        using(buffer)
        {
            // Failed, empty, not-ready or dropped outputs are skipped without raising
            // FrameEncoded.
            if(_disposed || buffer == null || status != VTStatus.Ok || !buffer.DataIsReady || flags == VTEncodeInfoFlags.FrameDropped)
            {
                return;
            }

            // Read before the using block disposes the buffer; it is in microseconds given the
            // timescale set in Encode.
            timestampUs = buffer.PresentationTimeStamp.Value;

            dataSize = CopyToAnnexB(buffer, ref _outputBuffer);
        }

        if(dataSize == 0 || _disposed)
        {
            return;
        }

        // The frame index comes back from the session as the source-frame pointer and is narrowed
        // to int.
        OnFrameEncoded(timestampUs, sourceFrame.ToInt32(), _outputBuffer, dataSize);
    }

    /// <summary>
    /// Returns the number of Annex B bytes written, or 0 when the sample has no data or cannot be
    /// made contiguous.
    /// </summary>
    private unsafe int CopyToAnnexB(CMSampleBuffer buffer, ref PinnedBuffer outputBuffer)
    {
        using(var dataBuffer = buffer.GetDataBuffer())
        {
            if(dataBuffer == null)
            {
                return 0;
            }

            if(_pps == null)
            {
                // Parameter sets are read only once, from the first output, and cached for the
                // rest of the session.
                UpdatePPS(buffer);
            }

            var outputOffset = 0;
            var inputSize = (int)dataBuffer.DataLength;

            // Put the parameter sets before the key frames
            if(buffer.IsKeyFrame())
            {
                var ppsSize = _pps.Length;
                // Each prefix of _nalHeaderLength bytes becomes a 3-byte start code, so with
                // 4-byte prefixes the output fits in the input size plus the parameter sets.
                outputBuffer.EnsureCapacity(inputSize + ppsSize);
                Array.Copy(_pps, outputBuffer, ppsSize);

                outputOffset += ppsSize;
            }
            else
            {
                outputBuffer.EnsureCapacity(inputSize);
            }

            CMBlockBuffer? contiguousBuffer = null;

            try
            {
                // Verify that the raw data is contiguous.
                if(!dataBuffer.IsRangeContiguous(0, 0))
                {
                    // If not, create a new block buffer containing a contiguous copy of the data.
                    contiguousBuffer = CMBlockBuffer.CreateContiguous(dataBuffer, null, 0, 0, CMBlockBufferFlags.AssureMemoryNow, out CMBlockBufferError status);
                    if(status != CMBlockBufferError.None)
                    {
                        return 0;
                    }
                }

                // Extract a reference to the raw block buffer data.  If a new
                // was contiguous buffer created, the original data will not be modified.
                var sourceBuffer = contiguousBuffer ?? dataBuffer;
                IntPtr dataPtr = IntPtr.Zero;
                // The data is contiguous here, so lengthAtOffset from offset 0 spans all of it.
                sourceBuffer.GetDataPointer(0, out nuint lengthAtOffset, out nuint totalLength, ref dataPtr);

                // The output buffer will contain everything in annex b format
                byte* inputPtr = (byte*)dataPtr.ToPointer();
                int inputSizeFromBuffer = (int)lengthAtOffset;
                byte* outputPtr = (byte*)outputBuffer.DataPtr.ToPointer();

                // The AVCC data has each NALU preceded by a header that contains its length (4 bytes).
                // Replace the header with the standard Annex B start code.
                for(int offset = 0; offset < inputSizeFromBuffer - _nalHeaderLength;)
                {
                    // The prefix is big-endian: bytes 00 00 03 E8 give 1000, so one such NAL is
                    // 1004 bytes in and 1003 out; the loop stops once fewer than a prefix's worth
                    // of bytes remain.
                    var nalLength = IPAddress.NetworkToHostOrder(*(int*)(inputPtr + offset));

                    offset += _nalHeaderLength;

                    Array.Copy(StartCode3, 0, outputBuffer, outputOffset, StartCode3.Length);
                    outputOffset += StartCode3.Length;

                    Buffer.MemoryCopy(inputPtr + offset, outputPtr + outputOffset, nalLength, nalLength);
                    offset += nalLength;

                    outputOffset += nalLength;
                }

                return outputOffset;
            }
            finally
            {
                contiguousBuffer?.Dispose();
            }
        }
    }

    private void UpdatePPS(CMSampleBuffer buffer)
    {
        using(var description = buffer.GetVideoFormatDescription())
        {
            var codec = _codec;

            nuint parameterSetCount;
            int nalHeaderLength;
            CMFormatDescriptionError error;

            // This first query at index 0 only learns how many parameter sets there are and the
            // length-prefix size.
            if(codec == CMVideoCodecType.HEVC)
            {
                description.GetHevcParameterSet(0, out parameterSetCount, out nalHeaderLength, out error);
            }
            else
            {
                description.GetH264ParameterSet(0, out parameterSetCount, out nalHeaderLength, out error);
            }

            // You can't get the parameter set for decompressing a format description of type 'avc3';
            // the OsStatus will be kCMFormatDescriptionError_InvalidParameter if this is attempted.
            // Thus, instead assume that ParameterSetCount is 2 and that a NAL length header is 4 bytes for 'avc3'
            if(error == CMFormatDescriptionError.InvalidParameter)
            {
                nalHeaderLength = 4;
                parameterSetCount = 2;
            }

            var pps = new List<byte>(128);

            // Search for the SPS and PPS NAL units.  Each includes a standard Annex B start code.
            for(int i = 0; i < (int)parameterSetCount; i++)
            {
                byte[] data;

                if(codec == CMVideoCodecType.HEVC)
                {
                    data = description.GetHevcParameterSet((nuint)i, out nuint parameterSetLength, out int nalLength, out error);
                }
                else
                {
                    data = description.GetH264ParameterSet((nuint)i, out nuint parameterSetLength, out int nalLength, out error);
                }

                // A set that fails to read is skipped, so the cached sequence may hold fewer
                // entries than the count.
                if(error == CMFormatDescriptionError.None)
                {
                    pps.AddRange(StartCode4);
                    pps.AddRange(data);
                }
            }

            // Assigned even when empty, so UpdatePPS is not called again.
            _pps = pps.ToArray();
            _nalHeaderLength = nalHeaderLength;
        }
    }
}
