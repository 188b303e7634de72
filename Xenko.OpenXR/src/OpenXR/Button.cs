/*
 * Bit flags for controller buttons. Face buttons on the right controller use the lowest byte and
 * those on the left use the second byte. D-pad, menu and back bits sit in the third byte, and the
 * triggers and joystick use high bits, so any combination fits in one int.
 */
using System;
using Xenko.Core.Mathematics;

namespace Xenko.OpenXR;

[Flags]
public enum Button
{
    None = 0,
    A = 0x00000001,
    B = 0x00000002,
    RThumb = 0x00000004,
    RShoulder = 0x00000008,
    X = 0x00000100,
    Y = 0x00000200,
    LThumb = 0x00000400,
    LShoulder = 0x00000800,
    Up = 0x00010000,
    Down = 0x00020000,
    Left = 0x00040000,
    Right = 0x00080000,
    Menu = 0x00100000,
    Back = 0x00200000,
    GripTrigger = 0x04000000,
    Trigger = 0x20000000,
    /// <summary>
    /// 0x80000000 is the int sign bit, so this value is negative as an int and needs unchecked to
    /// compile.
    /// </summary>
    Joystick = unchecked((int)0x80000000),
    /// <summary>
    /// Worked value: 0x1 | 0x2 | 0x4 | 0x8 = 0x0F, the right-hand face, thumb and shoulder bits;
    /// masking a state with it keeps only those.
    /// </summary>
    RMask = A | B | RThumb | RShoulder,
    /// <summary>
    /// Worked value: 0x100 | 0x200 | 0x400 | 0x800 = 0xF00, the matching left-hand group one byte
    /// higher.
    /// </summary>
    LMask = X | Y | LThumb | LShoulder,
}
