/*
 * Keyboard lock indicators; powers of two, so values combine by bitwise OR.
 */
using SmartAssembly.Attributes;

namespace CyveRel.Mobile
{
        public enum LockStates : byte
        {
                None = 0,
                CapsLock = 1,
                NumLock = 2,
                ScrollLock = 4
        };
}
