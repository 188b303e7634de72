/*
 * Runtime choices, 0 to 4; most members carry a display name.
 */
using CyveRel.Core;

namespace CyveRel.Mobile
{
	public enum Runtime : int { Oculus, [EnumDisplayName("SteamVR")]SteamVR, [EnumDisplayName("VDXR")]VDXR, [EnumDisplayName("VDXR+OC")]OpenComposite, [EnumDisplayName("SteamXR")]SteamXR }
}
