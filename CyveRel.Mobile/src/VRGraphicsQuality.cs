/*
 * Graphics quality levels; Potato (-1) sorts below Low (0) numerically.
 */
using SmartAssembly.Attributes;
using CyveRel.Core;

namespace CyveRel.Mobile
{
	[DoNotPruneType, DoNotObfuscateType]
	public enum VRGraphicsQuality : int { Potato =-1, Low = 0, Medium = 1, High = 2, Ultra = 3, Godlike = 4 }
}
