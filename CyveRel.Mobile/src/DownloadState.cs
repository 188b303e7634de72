/*
 * Download progress stages, numbered 0 to 3 in declaration order.
 */
using SmartAssembly.Attributes;

namespace CyveRel.Mobile
{
	[DoNotPruneType, DoNotObfuscateType]
	public enum DownloadState : int { None, CanPaste, RetrievingInfo, Downloading, }
}
