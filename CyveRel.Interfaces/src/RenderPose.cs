namespace CyveRel.Interfaces
{
    /// <summary>
    /// The headset pose a frame was rendered for: orientation then position, as an OpenXR pose,
    /// and the display time it was predicted for.
    /// </summary>
    public struct RenderPose
    {
        public float OrientationX;
        public float OrientationY;
        public float OrientationZ;
        public float OrientationW;
        public float PositionX;
        public float PositionY;
        public float PositionZ;
        public long DisplayTime;
    }
}
