/*
 * Manifest of files to keep in sync: each entry gives a path relative to the game folder, the
 * expected size in bytes, and the SHA-256 hash as a hex string.
 */
using System.Collections.Generic;

namespace L2Updater.Models
{
    public class FileCheckerInfo
    {
        public List<FileEntry> Files { get; set; } = new List<FileEntry>();
    }

    public class FileEntry
    {
        public string FilePath { get; set; }
        public long FileSize { get; set; }
        public string Sha256Hash { get; set; }
    }
}
