namespace CyveRel.Interfaces
{
    /// <summary>
    /// The headset's mouse: movement (X, Y) and wheel (ScrollY) since the last Reset, and the
    /// buttons held.
    /// </summary>
    public struct RawMouseState
    {
        public bool Active;
        public bool LeftButton;
        public bool MiddleButton;
        public bool RightButton;
        public float X;
        public float Y;
        public int ScrollY;

        /// <summary>
        /// Clears the movement and wheel once they are used; buttons stay as they are.
        /// </summary>
        public void Reset()
        {
            X = 0;
            Y = 0;
            ScrollY = 0;
        }
    }
}
