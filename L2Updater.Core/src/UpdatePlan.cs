/*
 * Holds the files to download, the paths to delete, and counts of up-to-date and user-kept files.
 */
using System.Collections.Generic;

namespace L2Updater.Core;

public sealed record UpdatePlan(
    IReadOnlyList<FileEntry> Download,
    IReadOnlyList<string> Delete,
    int UpToDate,
    int UserKept);
