/*
 * Immutable records describe a versioned file list, with each file's path, size, SHA-256 and User
 * flag, plus paths to delete.
 */
using System.Collections.Generic;

namespace L2Updater.Core;

public sealed record FileList(
    int Format,
    string KeyId,
    string Client,
    string Version,
    IReadOnlyList<FileEntry> Files,
    IReadOnlyList<string> Delete);

public sealed record FileEntry(string Path, long Size, string Sha256, bool User);
