/*
 * Byte-sized codes for DaemonHelper.ExecuteAsync; numbering starts at 1, so the default value 0
 * matches no member.
 */
using System.Net.Http;
using System.Runtime.CompilerServices;
using NLog;
using CyveRel.Core;

namespace CyveRel.Streamer {
    public enum DaemonOperation : byte {
        Launch = 1,
        Update = 2,
        Uninstall = 3,
        StartWithMacOS = 4,
        DontStartWithMacOS = 5,
        InstallYTdlp = 6,
        UpdateYTdlp = 7
    }
}
