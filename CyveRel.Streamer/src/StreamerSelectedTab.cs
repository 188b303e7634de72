namespace CyveRel.Streamer;

/// <summary>
/// The main window's tabs in StreamerSettings.SelectedTab: Accounts (Setup), Options, Media, About.
/// </summary>
public enum StreamerSelectedTab : byte
{
    Setup = 0,
    Options = 1,
    Media = 2,
    About = 3,
}
