namespace L2Updater.Core;

/// <summary>Progress of applying the manifest to the game folder.</summary>
public sealed record UpdateProgress(
    int FileIndex,
    int FileCount,
    string CurrentPath,
    long BytesDone,
    long BytesTotal);

/// <summary>Progress while hashing the gameclient for the full-scan check.</summary>
public sealed record ScanProgress(
    int FileIndex,
    int FileCount,
    long BytesDone,
    long BytesTotal);

/// <summary>Summary of an update run.</summary>
public sealed record UpdateResult(
    int Downloaded,
    int Deleted,
    int UpToDate,
    int UserKept);
