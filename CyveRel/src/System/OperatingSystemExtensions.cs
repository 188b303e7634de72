/*
 * Works out, once at type initialisation, whether the process runs on Windows or macOS and whether
 * the reported OS version reaches each named release. Each flag is the platform test combined by
 * AND with a version comparison, so it is false on any other platform. Only the two macOS checks
 * are exposed, and they ignore their OperatingSystem argument.
 */
using System.Runtime.InteropServices;

namespace System
{
    public static class OperatingSystemExtensions
    {
        static readonly bool _isWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        static readonly bool _isMacOS = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
        static readonly Version _version = Environment.OSVersion.Version;

        /// <summary>
        /// Without a build number only major and minor are compared. For example, 10.0.19041 makes
        /// every Windows flag up to the April 2018 one true and the 24H2 one false.
        /// </summary>
        static readonly bool _hasWindows8 = _isWindows && _version.IsGreaterOrEqual(6, 2);
        static readonly bool _hasWindows81 = _isWindows && _version.IsGreaterOrEqual(6, 3);
        static readonly bool _hasWindows10 = _isWindows && _version.IsGreaterOrEqual(10, 0);
        static readonly bool _hasAnniversaryUpdate = _isWindows && _version.IsGreaterOrEqual(10, 0, 14393);
        static readonly bool _hasCreatorsUpdate = _isWindows && _version.IsGreaterOrEqual(10, 0, 15063);
        static readonly bool _hasFallCreatorsUpdate = _isWindows && _version.IsGreaterOrEqual(10, 0, 16299);
        static readonly bool _hasApril2018Update = _isWindows && _version.IsGreaterOrEqual(10, 0, 17134);
        static readonly bool _hasWindows1124h2 = _isWindows && _version.IsGreaterOrEqual(10, 0, 26100);

        static readonly bool _hasMacOSBigSur = _isMacOS && _version.IsGreaterOrEqual(11, 3);
        static readonly bool _hasMacOSVentura = _isMacOS && _version.IsGreaterOrEqual(13, 5);
        static readonly bool _hasMacOSSequoia = _isMacOS && _version.IsGreaterOrEqual(15, 0);

        public static bool HasMacOSBigSur(this OperatingSystem os) => _hasMacOSBigSur;
        public static bool HasMacOSVentura(this OperatingSystem os) => _hasMacOSVentura;
    }
}
