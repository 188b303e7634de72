/*
 * Application and engine names, their versions and the requested API version, all passed to native
 * OpenXR code.
 */
using System.Runtime.InteropServices;
using Xenko.Core.Mathematics;

namespace Xenko.OpenXR;

public struct ApplicationInfo
{
    /// <summary>
    /// Marshalled inline as a fixed 128-element character buffer inside the struct, not as a string
    /// pointer; the same holds for EngineName.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
    public string ApplicationName;
    public uint ApplicationVersion;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
    public string EngineName;
    public uint EngineVersion;
    public XrVersion ApiVersion;
}
