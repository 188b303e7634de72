namespace CyveRel.Interfaces
{
    /// <summary>
    /// The operating system a streamer runs on.
    /// </summary>
    public enum OS : byte
    {
        Windows = 0,
        MacOS = 1,
        Linux = 2,
    }
}
