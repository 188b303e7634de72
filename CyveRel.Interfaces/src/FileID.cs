/*
 * Identifies a file or folder for lookup and deduplication. Identity is the kind plus a
 * case-insensitive path, and the other fields ride along as data.
 */
using System;

namespace CyveRel.Interfaces
{
    public struct FileID : IEquatable<FileID>
    {
        public string Path;
        public long Size;
        public DateTime LastWriteTimeUtc;
        public DateTime LastPlayTimeUtc;
        public FileIDOptions Options;

        public FileID(string path, long size, DateTime lastWriteTimeUtc, FileIDOptions options)
        {
            Path = path;
            Size = size;
            LastWriteTimeUtc = lastWriteTimeUtc;
            // The constructor has no play-time parameter, so this field starts at MinValue until
            // it is assigned directly.
            LastPlayTimeUtc = DateTime.MinValue;
            Options = options;
        }

        public bool IsFolder => Options.HasFlag(FileIDOptions.Folder);

        public override bool Equals(object obj)
        {
            return obj is FileID other && Equals(other);
        }

        public bool Equals(FileID other)
        {
            // Size and timestamps are ignored, so "C:\A.txt" and "c:\a.TXT" are equal when both
            // are files. A folder never equals a file with the same path.
            return IsFolder == other.IsFolder &&
                StringComparer.OrdinalIgnoreCase.Equals(Path, other.Path);
        }

        public override int GetHashCode()
        {
            return IsFolder.GetHashCode() * 397 ^
                StringComparer.OrdinalIgnoreCase.GetHashCode(Path);
        }

        public static bool operator ==(FileID a, FileID b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(FileID a, FileID b)
        {
            return !a.Equals(b);
        }
    }
}
