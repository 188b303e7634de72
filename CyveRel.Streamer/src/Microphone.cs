using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using AudioToolbox;
using CoreFoundation;
using Foundation;
using CyveRel.Core;
using CyveRel.Mobile;
using CyveRel.Net;
using Xenko.Core.Mathematics;

namespace CyveRel.Streamer;

/// <summary>
/// Plays headset microphone samples into the virtual microphone device through an output audio
/// queue.
/// </summary>
internal sealed class Microphone : IDisposable
{
    private const string DeviceName = "CyveRelMic_UID";
    private const int BufferCount = 8;
    /// <summary>
    /// Created once and kept for the process lifetime; the queue property receives a pointer to
    /// this CFString.
    /// </summary>
    private static readonly nint DeviceNamePtr = CFString.CreateNative(DeviceName);

    private readonly NetAudioClient _client;
    private readonly ConcurrentQueue<nint> _buffers = new();
    private OutputAudioQueue? _audioQueue;
    private Thread? _playbackThread;

    private bool _enabled;
    private bool _disposed;

    public unsafe Microphone(NetAudioClient client)
    {
        _client = client;

        // 48 kHz mono 16-bit is 2 bytes per frame, so 1920 bytes is 960 frames, 20 ms.
        var audioFormat = new AudioStreamBasicDescription(AudioFormatType.LinearPCM)
        {
            SampleRate = 48000,
            FormatFlags = AudioFormatFlags.LinearPCMIsSignedInteger | AudioFormatFlags.LinearPCMIsPacked,
            BitsPerChannel = 16,
            ChannelsPerFrame = 1,
            BytesPerFrame = 2,
            FramesPerPacket = 1,
            BytesPerPacket = 2
        };
        _audioQueue = new OutputAudioQueue(audioFormat);

        // Steer audio into the virtual microphone
        var name = DeviceNamePtr;
        // Passes the address of a local holding the CFString pointer, with pointer size as the
        // property size.
        _audioQueue.SetProperty(AudioQueueProperty.CurrentDevice, IntPtr.Size, new IntPtr(&name));

        _audioQueue.BufferCompleted += OnBufferCompleted;

        // Allocate buffers, we need to keep the unsafe handle offsets, so store the pointers in a queue
        for (var i = 0; i < BufferCount; ++i)
        {
            // Each buffer holds 1920 bytes; a sample copied in must be no longer than that.
            _audioQueue.AllocateBuffer(1920, out IntPtr bufferPtr);
            _buffers.Enqueue(bufferPtr);
        }

        SharedUserSettings.Default.MicPassthroughChanged += OnMicPassthroughChanged;
        SharedUserSettings.Default.MicVolumeChanged += OnMicVolumeChanged;
        StreamerSettings.Default.AutoSelectMicrophoneChanged += OnAutoSelectMicrophoneChanged;

        // Maps MicVolume 0..1 onto 0.1..2; e.g. 0.5 gives 1.05.
        _audioQueue.Volume = MathUtil.Lerp(0.1f, 2, SharedUserSettings.Default.MicVolume);
        Enabled = SharedUserSettings.Default.MicPassthrough;
    }

    public bool Enabled
    {
        get
        {
            return _enabled;
        }
        private set
        {
            if (value != _enabled)
            {
                if (value)
                {
                    // Set CyveRel Mic as the input device
                    if (StreamerSettings.Default.AutoSelectMicrophone)
                    {
                        AudioHelper.SetVirtualInputDevice();
                    }

                    // The thread is started only when none is running; it clears the field when it
                    // exits, so a later enable starts a new one.
                    _enabled = true;

                    if (_playbackThread is null)
                    {
                        _playbackThread = new Thread(PlaybackLoop);
                        _playbackThread.Priority = ThreadPriority.Highest;
                        _playbackThread.Name = "Mic Passthrough Thread";
                        _playbackThread.IsBackground = true;
                        _playbackThread.Start();
                    }
                }
                else
                {
                    // The playback thread keeps running and reading while disabled, but drops
                    // samples instead of queueing them.
                    _enabled = false;

                    // Restore previous input device
                    AudioHelper.RestoreInputDevice();
                }
            }
        }
    }

    public void Dispose()
    {
        if (!_disposed)
        {
            _disposed = true;

            SharedUserSettings.Default.MicPassthroughChanged -= OnMicPassthroughChanged;
            SharedUserSettings.Default.MicVolumeChanged -= OnMicVolumeChanged;
            StreamerSettings.Default.AutoSelectMicrophoneChanged -= OnAutoSelectMicrophoneChanged;

            Enabled = false;
            // The playback thread ends once the audio channel is closed; the queue outlives it.
            _playbackThread?.Join();

            if (_audioQueue is not null)
            {
                _audioQueue.BufferCompleted -= OnBufferCompleted;
                _audioQueue.Dispose();
                _audioQueue = null;
            }

            _buffers.Clear();
        }
    }

    private unsafe void PlaybackLoop()
    {
        try
        {
            _audioQueue!.Start();

            // Clear any stale audio data on startup
            while (!_disposed && _client.DataAvailable > 0)
            {
                if (_client.ReadSample(out _) == 0)
                {
                    return;
                }
            }

            while (!_disposed)
            {
                // If we start falling behind, skip ahead to current data
                if (_client.DataAvailable > 4 * 1920)
                {
                    do
                    {
                        if (_client.ReadSample(out _) == 0)
                        {
                            return;
                        }
                    } while (_client.DataAvailable > 1920);
                }

                var length = _client.ReadSample(out var sample);
                if (length == 0)
                {
                    break;
                }

                // With no free buffer the sample is dropped.
                if (_enabled && _buffers.TryDequeue(out var bufferPtr))
                {
                    var buffer = (AudioQueueBuffer*)bufferPtr;

                    // Copy audio data into output buffer
                    Marshal.Copy(sample, 0, buffer->AudioData, length);

                    // Set the buffer size and enqueue
                    buffer->AudioDataByteSize = (uint)length;
                    _audioQueue?.EnqueueBuffer(buffer, null);
                }
            }
        }
        catch
        {
        }
        finally
        {
            // Any exit, including a swallowed exception, stops the queue and clears the thread so
            // the next enable restarts it.
            _audioQueue?.Stop(true);
            _playbackThread = null;
        }
    }

    private void Restart()
    {
        // Toggling reapplies device selection; re-enabling after 1 s happens only if passthrough
        // is still on and still connected.
        if (Enabled)
        {
            Enabled = false;
            Task.Delay(1000).ContinueWith(t =>
            {
                if (SharedUserSettings.Default.MicPassthrough && DynamicSettings.Default.IsConnected)
                {
                    Enabled = true;
                }
            });
        }
    }

    private unsafe void OnBufferCompleted(object? sender, BufferCompletedEventArgs e)
    {
        // When we have no data, we have run dry and should fill audio buffers with silence until some audio arrives
        // Or else we can have an unstable boundary where sound can pop severely and easily
        if (!_disposed && _buffers.Count == BufferCount - 1)
        {
            var buffer = e.UnsafeBuffer;

            // Fill 1920 bytes with silence, 8 bytes at a time
            var address = (long*)buffer->AudioData.ToPointer();
            // 240 longs of 8 bytes zero all 1920 bytes.
            for (var i = 0; i < 240; ++i)
            {
                address[i] = 0;
            }

            // We always send 1920 bytes
            buffer->AudioDataByteSize = 1920;

            // Immediately enqueue the buffer since it is the last buffer and should be replayed immediately
            _audioQueue!.EnqueueBuffer(buffer, null);
        }
        else
        {
            // Queue the buffer back up to be filled with audio data
            _buffers.Enqueue(e.IntPtrBuffer);
        }
    }

    private void OnMicPassthroughChanged(object? sender, EventArgs e)
    {
        // Changes while disconnected are ignored.
        if (!DynamicSettings.Default.IsConnected)
        {
            return;
        }

        Enabled = SharedUserSettings.Default.MicPassthrough;
    }

    private void OnMicVolumeChanged(object? sender, EventArgs e)
    {
        _audioQueue!.Volume = MathUtil.Lerp(0.1f, 2, SharedUserSettings.Default.MicVolume);
    }

    private void OnAutoSelectMicrophoneChanged(object? sender, EventArgs e)
    {
        if (Enabled)
        {
            // Turning auto-select on restarts so the virtual input device is selected; turning it
            // off restores the input device but playback continues.
            if (StreamerSettings.Default.AutoSelectMicrophone)
            {
                Restart();
            }
            else
            {
                AudioHelper.RestoreInputDevice();
            }
        }
    }
}
