/*
 * Bit flags for a FileID: Folder marks a directory, None a file.
 */
using System;

namespace CyveRel.Interfaces
{
    [Flags]
    public enum FileIDOptions : byte
    {
        None = 0,
        Folder = 1,
    }
}
