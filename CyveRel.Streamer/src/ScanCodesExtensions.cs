/*
 * Converts the shared ScanCodes values into macOS keyboard values. Modifier keys become
 * CGEventFlags bits, and other keys become KeyCode values. The two methods split the keys between
 * them: each modifier handled by ToKeyboardFlags is absent from the ToKeyCode table, so it maps to
 * KeyCode.None there and is expressed only through flags.
 */
using CoreGraphics;
using CyveRel.Interfaces;

namespace CyveRel.Streamer;

public static class ScanCodesExtensions
{
    /// <summary>
    /// Left and right variants map to the same flag, so the result cannot tell the sides apart. For
    /// example, LeftShift and RightShift both give Shift. A caller that holds several modifiers
    /// combines them with bitwise OR.
    /// </summary>
    public static CGEventFlags ToKeyboardFlags(this ScanCodes scanCode)
    {
        // Any non-modifier key falls to default, which has no bits set. For example, ScanCodes.A
        // gives 0, so OR-ing the result into a mask leaves the mask unchanged.
        return scanCode switch
        {
            ScanCodes.LeftAlt or ScanCodes.RightAlt => CGEventFlags.Alternate,
            ScanCodes.LeftWindows or ScanCodes.RightWindows => CGEventFlags.Command,
            ScanCodes.LeftCtrl or ScanCodes.RightCtrl => CGEventFlags.Control,
            ScanCodes.LeftShift or ScanCodes.RightShift => CGEventFlags.Shift,
            _ => default
        };
    }

    /// <summary>
    /// Maps keys by meaning rather than by code value, turning Windows-style names into Mac ones:
    /// Enter becomes Return, Apostrophe becomes Quote, LeftBrace becomes LeftBracket, Num1 becomes
    /// D1, and the numeric-pad operators become the Keypad entries. A key that is not listed,
    /// including every modifier, comes back as KeyCode.None.
    /// </summary>
    public static KeyCode ToKeyCode(this ScanCodes scanCode)
    {
        // Top-row digits (Num0 to Num9) and numeric-pad digits (NumPad0 to NumPad9) stay distinct:
        // the first map to D0 to D9 and the second to Keypad0 to Keypad9. Callers can therefore
        // still tell them apart, even though both kinds print the same digit. A caller that should
        // skip keys with no Mac equivalent can test the result for KeyCode.None before sending
        // anything.
        return scanCode switch
        {
            ScanCodes.Delete => KeyCode.Delete,
            ScanCodes.Enter => KeyCode.Return,
            ScanCodes.Tab => KeyCode.Tab,
            ScanCodes.Space => KeyCode.Space,
            ScanCodes.ForwardDelete => KeyCode.ForwardDelete,
            ScanCodes.Esc => KeyCode.Escape,
            ScanCodes.F1 => KeyCode.F1,
            ScanCodes.F2 => KeyCode.F2,
            ScanCodes.F3 => KeyCode.F3,
            ScanCodes.F4 => KeyCode.F4,
            ScanCodes.F5 => KeyCode.F5,
            ScanCodes.F6 => KeyCode.F6,
            ScanCodes.F7 => KeyCode.F7,
            ScanCodes.F8 => KeyCode.F8,
            ScanCodes.F9 => KeyCode.F9,
            ScanCodes.F10 => KeyCode.F10,
            ScanCodes.F11 => KeyCode.F11,
            ScanCodes.F12 => KeyCode.F12,
            ScanCodes.Home => KeyCode.Home,
            ScanCodes.PageUp => KeyCode.PageUp,
            ScanCodes.End => KeyCode.End,
            ScanCodes.PageDown => KeyCode.PageDown,
            ScanCodes.LeftArrow => KeyCode.LeftArrow,
            ScanCodes.RightArrow => KeyCode.RightArrow,
            ScanCodes.DownArrow => KeyCode.DownArrow,
            ScanCodes.UpArrow => KeyCode.UpArrow,
            ScanCodes.A => KeyCode.A,
            ScanCodes.B => KeyCode.B,
            ScanCodes.C => KeyCode.C,
            ScanCodes.D => KeyCode.D,
            ScanCodes.E => KeyCode.E,
            ScanCodes.F => KeyCode.F,
            ScanCodes.G => KeyCode.G,
            ScanCodes.H => KeyCode.H,
            ScanCodes.I => KeyCode.I,
            ScanCodes.J => KeyCode.J,
            ScanCodes.K => KeyCode.K,
            ScanCodes.L => KeyCode.L,
            ScanCodes.M => KeyCode.M,
            ScanCodes.N => KeyCode.N,
            ScanCodes.O => KeyCode.O,
            ScanCodes.P => KeyCode.P,
            ScanCodes.Q => KeyCode.Q,
            ScanCodes.R => KeyCode.R,
            ScanCodes.S => KeyCode.S,
            ScanCodes.T => KeyCode.T,
            ScanCodes.U => KeyCode.U,
            ScanCodes.V => KeyCode.V,
            ScanCodes.W => KeyCode.W,
            ScanCodes.X => KeyCode.X,
            ScanCodes.Y => KeyCode.Y,
            ScanCodes.Z => KeyCode.Z,
            ScanCodes.Num1 => KeyCode.D1,
            ScanCodes.Num2 => KeyCode.D2,
            ScanCodes.Num3 => KeyCode.D3,
            ScanCodes.Num4 => KeyCode.D4,
            ScanCodes.Num5 => KeyCode.D5,
            ScanCodes.Num6 => KeyCode.D6,
            ScanCodes.Num7 => KeyCode.D7,
            ScanCodes.Num8 => KeyCode.D8,
            ScanCodes.Num9 => KeyCode.D9,
            ScanCodes.Num0 => KeyCode.D0,
            ScanCodes.Minus => KeyCode.Minus,
            ScanCodes.Equal => KeyCode.Equal,
            ScanCodes.LeftBrace => KeyCode.LeftBracket,
            ScanCodes.RightBrace => KeyCode.RightBracket,
            ScanCodes.Backslash => KeyCode.Backslash,
            ScanCodes.Semicolon => KeyCode.Semicolon,
            ScanCodes.Apostrophe => KeyCode.Quote,
            ScanCodes.Grave => KeyCode.Grave,
            ScanCodes.Comma => KeyCode.Comma,
            ScanCodes.Period => KeyCode.Period,
            ScanCodes.Slash => KeyCode.Slash,
            ScanCodes.Multiply => KeyCode.KeypadMultiply,
            ScanCodes.Subtract => KeyCode.KeypadMinus,
            ScanCodes.Add => KeyCode.KeypadPlus,
            ScanCodes.Decimal => KeyCode.KeypadDecimal,
            ScanCodes.Divide => KeyCode.KeypadDivide,
            ScanCodes.KeypadEnter => KeyCode.KeypadEnter,
            ScanCodes.NumPad0 => KeyCode.Keypad0,
            ScanCodes.NumPad1 => KeyCode.Keypad1,
            ScanCodes.NumPad2 => KeyCode.Keypad2,
            ScanCodes.NumPad3 => KeyCode.Keypad3,
            ScanCodes.NumPad4 => KeyCode.Keypad4,
            ScanCodes.NumPad5 => KeyCode.Keypad5,
            ScanCodes.NumPad6 => KeyCode.Keypad6,
            ScanCodes.NumPad7 => KeyCode.Keypad7,
            ScanCodes.NumPad8 => KeyCode.Keypad8,
            ScanCodes.NumPad9 => KeyCode.Keypad9,
            _ => KeyCode.None
        };
    }
}
