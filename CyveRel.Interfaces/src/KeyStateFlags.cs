using System;

namespace CyveRel.Interfaces
{
    /// <summary>
    /// The state of one key: Pressed while it is held, Triggered when a press (or a repeat) came
    /// since the last ResetPressed.
    /// </summary>
    [Flags]
    public enum KeyStateFlags : byte
    {
        None = 0,
        Pressed = 1,
        Triggered = 2,
    }
}
