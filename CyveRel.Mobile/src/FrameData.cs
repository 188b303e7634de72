using System;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CyveRel.Interfaces;

namespace CyveRel.Mobile
{
    /// <summary>
    /// The headset's input for one frame. Fields, so that the streamer can pass the states by ref.
    /// </summary>
    public struct InputState
    {
        public RawKeyboardState KeyboardState;
        public RawPointerState LeftPointerState;
        public RawPointerState RightPointerState;
        public RawMouseState MouseState;
        public bool IsPointerActive;
    }

    /// <summary>
    /// One frame of input as the headset sends it on the data channel: the frame index, the latency
    /// it measured (seconds), the lock keys and the input states.
    /// </summary>
    public class FrameData
    {
        public static readonly int Size = 9 + Unsafe.SizeOf<InputState>();

        public InputState InputState;
        public LockStates LockStates;
        public float Latency;

        public int FrameIndex { get; set; }

        public void Write(byte[] buffer)
        {
            BinaryPrimitives.WriteInt32BigEndian(buffer, FrameIndex);
            BinaryPrimitives.WriteSingleBigEndian(buffer.AsSpan(4), Latency);
            buffer[8] = (byte)LockStates;
            MemoryMarshal.Write(buffer.AsSpan(9), in InputState);
        }

        public void Read(byte[] buffer)
        {
            FrameIndex = BinaryPrimitives.ReadInt32BigEndian(buffer);
            Latency = BinaryPrimitives.ReadSingleBigEndian(buffer.AsSpan(4));
            LockStates = (LockStates)buffer[8];
            InputState = MemoryMarshal.Read<InputState>(buffer.AsSpan(9));
        }
    }
}
