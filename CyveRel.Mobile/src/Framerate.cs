/*
 * Framerate choices; each named member's value equals its number, Default is 0.
 */
using SmartAssembly.Attributes;

namespace CyveRel.Mobile
{
	[DoNotPruneType, DoNotObfuscateType]
	public enum Framerate : int { Default = 0, Framerate60 = 60, Framerate72 = 72, Framerate80 = 80, Framerate90 = 90, Framerate120 = 120 }
}
