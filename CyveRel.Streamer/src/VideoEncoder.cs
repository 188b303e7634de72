/*
 * Base for the platform encoders: it holds a one-shot key-frame request flag and raises
 * FrameEncoded for subclasses.
 */
using Foundation;
using System;
using System.Threading;
using CyveRel.Core;

namespace CyveRel.Streamer;

public abstract class VideoEncoder : IDisposable
{
    /// <summary>
    /// Starts at 1 so the first frame encoded is a key frame.
    /// </summary>
    private int _forceKeyFrame = 1;

    public event FrameEncodedEventHandler FrameEncoded;

    public abstract int Bitrate { get; set; }

    public abstract void Encode(long timestampUs, int frameIndex, CoreMedia.CMSampleBuffer sampleBuffer);

    public void ForceKeyFrame()
    {
        // Only a 0 to 1 change; repeated requests before the next frame collapse into a single key
        // frame.
        Interlocked.CompareExchange(ref _forceKeyFrame, 1, 0);
    }

    protected bool ShouldUseKeyFrame()
    {
        // forceKeyFrame will be set to 1 by another thread, so reset it back to 0
        return Interlocked.CompareExchange(ref _forceKeyFrame, 0, 1) > 0;
    }

    protected void OnFrameEncoded(long timestampUs, int frameIndex, IntPtr data, int dataSize)
    {
        this.FrameEncoded?.Invoke(timestampUs, frameIndex, data, dataSize);
    }

    public void Dispose()
    {
        this.Dispose (true);
        GC.SuppressFinalize (this);
    }

    protected virtual void Dispose(bool disposing)
    {
    }
}
