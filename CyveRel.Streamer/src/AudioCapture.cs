/*
 * Captures audio from the capture device with the unique ID in InputName and forwards each chunk
 * of raw bytes to ConnectionManager.AudioClient. The session delivers 16-bit, stereo, 48 kHz
 * interleaved little-endian PCM to a serial dispatch queue. The StreamAudio setting starts and
 * stops it. Turning it on switches the system output to the virtual device before the session
 * starts, and turning it off restores the previous output after the session stops. If the device
 * is missing or setup throws, the constructor returns early, and the instance never runs or
 * subscribes.
 */
using AVFoundation;
using AudioToolbox;
using CoreFoundation;
using Foundation;
using CyveRel.Core;
using CyveRel.Mobile;
using CyveRel.Net;

namespace CyveRel.Streamer;

public class AudioCapture : AVCaptureAudioDataOutputSampleBufferDelegate
{
    private const string InputName = "CyveRelSpeakers_UID";
    private AVCaptureSession? _session;
    private AVCaptureDeviceInput? _input;
    private AVCaptureAudioDataOutput? _output;
    private DispatchQueue? _queue;

    private bool _enabled;
    private bool _disposed;

    public AudioCapture()
    {
        try
        {
            // Find capture device by unique ID
            var device = AVCaptureDevice.Devices.FirstOrDefault(d => d.UniqueID == InputName);
            // Without the device, nothing is subscribed and Enabled stays false, so Dispose
            // changes no audio device.
            if (device is null)
            {
                return;
            }

            // Init capture session and input
            _input = new AVCaptureDeviceInput(device, out var error);
            // The error is discarded; the input is only added when the session accepts it.
            error?.Dispose();
            _session = new AVCaptureSession();
            if (_session.CanAddInput(_input))
            {
                _session.AddInput(_input);
            }
        }
        catch
        {
            return;
        }

        // Each frame is 2 channels × 2 bytes = 4 bytes, so 48000 frames per second gives 192,000
        // bytes per second.
        var audioSettings = new AudioSettings
        {
            Format = AudioFormatType.LinearPCM,
            NumberChannels = 2,
            SampleRate = 48000,
            LinearPcmFloat = false,
            LinearPcmBitDepth = 16,
            LinearPcmBigEndian = false,
            LinearPcmNonInterleaved = false
        };
        _output = new AVCaptureAudioDataOutput
        {
            AudioSettings = audioSettings
        };

        // Set the output queue into a high priority
        var attributes = new DispatchQueue.Attributes
        {
            Concurrent = false,
            QualityOfService = DispatchQualityOfService.UserInitiated,
            RelativePriority = -1
        };
        // The queue is serial, so sample buffers reach DidOutputSampleBuffer one at a time and in
        // order.
        _queue = new DispatchQueue("AudioCapture", attributes);

        _output.SetSampleBufferDelegate(this, _queue);
        if (_session.CanAddOutput(_output))
        {
            _session.AddOutput(_output);
        }

        StreamerSettings.Default.StreamAudioChanged += OnStreamAudioChanged;
        // Goes through the setter, so the session starts here if StreamAudio is already on.
        Enabled = StreamerSettings.Default.StreamAudio;
    }

    private bool Enabled
    {
        get
        {
            return _enabled;
        }
        set
        {
            // Acts only on a change, so repeating the same value never switches the output device
            // twice.
            if (value != _enabled)
            {
                _enabled = value;

                if (value)
                {
                    AudioHelper.SetVirtualOutputDevice();

                    _session?.StartRunning();
                }
                else
                {
                    _session?.StopRunning();

                    AudioHelper.RestoreOutputDevice();
                }
            }
        }
    }

    public override void DidOutputSampleBuffer(AVCaptureOutput captureOutput, CoreMedia.CMSampleBuffer sampleBuffer, AVCaptureConnection connection)
    {
        if (sampleBuffer == null)
            return;

        // Disposes the sample buffer after every path, including early returns.
        using (sampleBuffer)
        {
            // Drops audio after disposal, for invalid buffers, when the source is not VR, or
            // before the first frame exists (LastFrameIndex below 0).
            if (_disposed || !sampleBuffer.IsValid || SharedStreamerSettings.Default.StreamingSource != StreamingSource.VR || StreamerManager.LastFrameIndex < 0)
            {
                return;
            }

            using (var buffer = sampleBuffer.GetDataBuffer())
            {
                var pointer = IntPtr.Zero;
                // Gets a pointer to the buffer's bytes from offset 0 together with their length;
                // the length is narrowed to int for WriteSample.
                buffer.GetDataPointer(0, out var _, out var length, ref pointer);
                ConnectionManager.AudioClient.WriteSample(pointer, (int)length);
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Set first, so any callback still running on the queue drops its buffer.
        _disposed = true;
        StreamerSettings.Default.StreamAudioChanged -= OnStreamAudioChanged;
        // Unsubscribing first means no setting change can turn the session back on; this stops it
        // and restores the output device if it was running.
        Enabled = false;
        // Each Exchange clears the field before disposing the old object, so a second Dispose
        // finds nulls and disposes nothing again.
        Interlocked.Exchange(ref _output, null)?.Dispose();
        Interlocked.Exchange(ref _queue, null)?.Dispose();
        Interlocked.Exchange(ref _input, null)?.Dispose();
        Interlocked.Exchange(ref _session, null)?.Dispose();

        base.Dispose(disposing);
    }

    private void OnStreamAudioChanged(object? sender, EventArgs e)
    {
        Enabled = StreamerSettings.Default.StreamAudio;
    }
}
