/*
 * Settings class whose single member exposes the product version string.
 */
using CyveRel.Core;

namespace CyveRel.Streamer;

[Preserve(AllMembers = true)]
internal class UISettings : SettingsBase<UISettings>
{
    public string ProductVersion => AssemblyHelper.ProductVersion;
}
