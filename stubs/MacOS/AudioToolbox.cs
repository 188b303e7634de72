// Stand-in for the macOS SDK (AudioToolbox): an output audio queue that plays its buffers in real time
// into no speaker, counting the bytes it is given, and hands each played buffer back.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Foundation;
using MacOSStandIn;

namespace AudioToolbox
{
    public enum AudioFormatType : uint { LinearPCM = 0x6c70636d }

    [Flags]
    public enum AudioFormatFlags : uint { LinearPCMIsFloat = 1, LinearPCMIsBigEndian = 2, LinearPCMIsSignedInteger = 4, LinearPCMIsPacked = 8 }

    public enum AudioQueueProperty : uint { CurrentDevice = 0x61716364 }

    public enum AudioQueueStatus { Ok = 0, InvalidBuffer = -66687, InvalidProperty = -66683 }

    public struct AudioStreamBasicDescription
    {
        public AudioStreamBasicDescription(AudioFormatType formatType) : this() => Format = formatType;

        public double SampleRate;
        public AudioFormatType Format;
        public AudioFormatFlags FormatFlags;
        public int BytesPerPacket;
        public int FramesPerPacket;
        public int BytesPerFrame;
        public int ChannelsPerFrame;
        public int BitsPerChannel;
    }

    /// <summary>
    /// Only the type of EnqueueBuffer's descriptions, which the streamer leaves null.
    /// </summary>
    public struct AudioStreamPacketDescription { }

    [StructLayout(LayoutKind.Sequential)]
    public struct AudioQueueBuffer
    {
        public uint AudioDataBytesCapacity;
        public IntPtr AudioData;
        public uint AudioDataByteSize;
        public IntPtr UserData;
        public uint PacketDescriptionCapacity;
        public IntPtr IntPtrPacketDescriptions;
        public int PacketDescriptionCount;
    }

    public unsafe class BufferCompletedEventArgs : EventArgs
    {
        public BufferCompletedEventArgs(IntPtr buffer) => IntPtrBuffer = buffer;
        public IntPtr IntPtrBuffer { get; }
        public AudioQueueBuffer* UnsafeBuffer => (AudioQueueBuffer*)IntPtrBuffer;
    }

    public abstract class AudioQueue : IDisposable
    {
        public abstract void Dispose();
    }

    public unsafe class OutputAudioQueue : AudioQueue
    {
        private readonly AudioStreamBasicDescription _format;
        private readonly BlockingCollection<IntPtr> _queued = new();
        private readonly List<IntPtr> _allocated = new();
        private Thread? _player;
        private volatile bool _running;
        private long _bytesPlayed;

        public OutputAudioQueue(AudioStreamBasicDescription format) => _format = format;

        public event EventHandler<BufferCompletedEventArgs>? BufferCompleted;

        public float Volume { get; set; } = 1;

        /// <summary>
        /// The device named through CurrentDevice.
        /// </summary>
        public string? Device { get; private set; }

        public long BytesPlayed => Interlocked.Read(ref _bytesPlayed);

        public AudioQueueStatus SetProperty(AudioQueueProperty property, int dataSize, IntPtr data)
        {
            if (property != AudioQueueProperty.CurrentDevice || dataSize != IntPtr.Size)
                return AudioQueueStatus.InvalidProperty;
            Device = CoreFoundation.CFString.FromHandle(Marshal.ReadIntPtr(data));
            return AudioQueueStatus.Ok;
        }

        public AudioQueueStatus AllocateBuffer(int bufferSize, out AudioQueueBuffer* audioQueueBuffer)
        {
            var status = AllocateBuffer(bufferSize, out IntPtr buffer);
            audioQueueBuffer = (AudioQueueBuffer*)buffer;
            return status;
        }

        public AudioQueueStatus AllocateBuffer(int bufferSize, out IntPtr audioQueueBuffer)
        {
            var buffer = (AudioQueueBuffer*)Marshal.AllocHGlobal(sizeof(AudioQueueBuffer));
            *buffer = new AudioQueueBuffer { AudioDataBytesCapacity = (uint)bufferSize, AudioData = Marshal.AllocHGlobal(bufferSize) };
            audioQueueBuffer = (IntPtr)buffer;
            lock (_allocated)
                _allocated.Add(audioQueueBuffer);
            return AudioQueueStatus.Ok;
        }

        /// <summary>
        /// The descriptions argument is ignored in this stub, while AudioToolbox uses packet
        /// descriptions for variable-bitrate data; the only check is that the byte size fits the
        /// buffer's capacity.
        /// </summary>
        public AudioQueueStatus EnqueueBuffer(AudioQueueBuffer* audioQueueBuffer, AudioStreamPacketDescription[]? descriptions)
        {
            if (audioQueueBuffer == null || audioQueueBuffer->AudioDataByteSize > audioQueueBuffer->AudioDataBytesCapacity)
                return AudioQueueStatus.InvalidBuffer;
            _queued.Add((IntPtr)audioQueueBuffer);
            return AudioQueueStatus.Ok;
        }

        /// <summary>
        /// Setting Volume has no effect in this stub, because nothing reads it during playback,
        /// unlike AudioToolbox, where the queue's volume scales what is played.
        /// </summary>
        public AudioQueueStatus Start()
        {
            if (_running)
                return AudioQueueStatus.Ok;
            _running = true;
            _player = new Thread(Play) { IsBackground = true, Name = "Audio queue" };
            _player.Start();
            return AudioQueueStatus.Ok;
        }

        /// <summary>
        /// Here immediate is ignored and the player stops after its current buffer, whatever is
        /// still queued, unlike AudioToolbox, where false lets queued buffers play out first.
        /// </summary>
        public AudioQueueStatus Stop(bool immediate)
        {
            _running = false;
            _player?.Join();
            _player = null;
            return AudioQueueStatus.Ok;
        }

        private void Play()
        {
            var bytesPerSecond = Math.Max(1, _format.SampleRate * Math.Max(1, _format.BytesPerFrame));
            while (_running)
            {
                if (!_queued.TryTake(out var pointer, 20))
                    continue;
                var buffer = (AudioQueueBuffer*)pointer;
                Thread.Sleep(TimeSpan.FromSeconds(buffer->AudioDataByteSize / bytesPerSecond));
                Interlocked.Add(ref _bytesPlayed, buffer->AudioDataByteSize);
                BufferCompleted?.Invoke(this, new BufferCompletedEventArgs(pointer));
            }
        }

        public override void Dispose()
        {
            Stop(true);
            ConsoleHost.Print($"[audio] {Device ?? "default output"}: {BytesPlayed} bytes played");
            lock (_allocated)
            {
                foreach (var pointer in _allocated)
                {
                    Marshal.FreeHGlobal(((AudioQueueBuffer*)pointer)->AudioData);
                    Marshal.FreeHGlobal(pointer);
                }
                _allocated.Clear();
            }
        }
    }
}
