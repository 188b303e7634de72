using System.Collections.Generic;

namespace CyveRel.Interfaces
{
    /// <summary>
    /// The headset keyboard's keys, one KeyStateFlags byte a scan code; blittable, so it travels
    /// as it is in memory.
    /// </summary>
    public unsafe struct RawKeyboardState
    {
        public bool IsActive;
        private fixed byte _keys[256];

        public KeyStateFlags this[ScanCodes scanCode]
        {
            get => (KeyStateFlags)_keys[(byte)scanCode];
            set => _keys[(byte)scanCode] = (byte)value;
        }

        /// <summary>
        /// Fills the list with the keys held down, in scan-code order.
        /// </summary>
        public void GetDownKeys(List<ScanCodes> downKeys)
        {
            downKeys.Clear();
            for (var i = 0; i < 256; i++)
            {
                if ((_keys[i] & (byte)KeyStateFlags.Pressed) != 0)
                    downKeys.Add((ScanCodes)i);
            }
        }

        public bool IsKeyPressed(ScanCodes scanCode) => (_keys[(byte)scanCode] & (byte)KeyStateFlags.Triggered) != 0;

        /// <summary>
        /// Clears the Triggered marks, leaving the held keys.
        /// </summary>
        public void ResetPressed()
        {
            for (var i = 0; i < 256; i++)
                _keys[i] &= unchecked((byte)~KeyStateFlags.Triggered);
        }
    }
}
