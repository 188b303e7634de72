/*
 * Reports true only for the twelve keys F1 through F12; every other key code gives false.
 */
namespace CyveRel.Streamer;

public static class KeyCodeExtensions
{
    public static bool IsFunctionKey(this KeyCode keyCode)
        => keyCode is KeyCode.F5 or KeyCode.F6 or KeyCode.F7 or 
                      KeyCode.F3 or KeyCode.F8 or KeyCode.F9 or 
                      KeyCode.F11 or KeyCode.F10 or KeyCode.F12 or 
                      KeyCode.F4 or KeyCode.F2 or KeyCode.F1;
}
