namespace CyveRel.Interfaces
{
    /// <summary>
    /// A controller's pointer on the screen: its position in screen points and the buttons held.
    /// </summary>
    public struct RawPointerState
    {
        public bool Active;
        public bool LeftDown;
        public bool MiddleDown;
        public bool RightDown;
        public float X;
        public float Y;
    }
}
