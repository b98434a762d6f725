using System.Security.Cryptography;

namespace L2Updater.Core;

/// <summary>
/// Turns a client's <see cref="FileList"/> and its game folder into an <see cref="UpdatePlan"/>: missing files,
/// files of another size and files whose SHA-256 differs are downloaded, present <c>user</c> files are kept,
/// and each listed deletion that exists is planned.
/// </summary>
public static class UpdatePlanner {
    /// <summary>Plans the update of <paramref name="gameRoot"/> to <paramref name="fileList"/>.</summary>
    /// <param name="fileList">Verified file list of the client.</param>
    /// <param name="gameRoot">Game directory (absolute).</param>
    /// <param name="cache">Hash cache of the folder; reused unless <paramref name="fullCheck"/>, updated with every hash computed.</param>
    /// <param name="fullCheck">Rehash every file instead of trusting the cache, and report <paramref name="scanProgress"/>.</param>
    /// <param name="scanProgress">Progress of the full check, one report a file.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The plan.</returns>
    /// <exception cref="UnsafePathException">A listed path escapes the game folder.</exception>
    public static UpdatePlan Plan(FileList fileList, string gameRoot, HashCache cache, bool fullCheck,
        IProgress<ScanProgress>? scanProgress = null, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(fileList);
        ArgumentNullException.ThrowIfNull(gameRoot);
        ArgumentNullException.ThrowIfNull(cache);

        var download = new List<FileEntry>();
        int upToDate = 0, userKept = 0;
        long bytesTotal = fileList.Files.Sum(entry => entry.Size), bytesDone = 0;
        for (int i = 0; i < fileList.Files.Count; i++) {
            cancellationToken.ThrowIfCancellationRequested();
            FileEntry entry = fileList.Files[i];
            var file = new FileInfo(PathGuard.Resolve(gameRoot, entry.Path));
            if (!file.Exists) {
                download.Add(entry);
            }
            else if (entry.User) {
                userKept++;
            }
            else if (file.Length != entry.Size) {
                download.Add(entry);
            }
            else {
                string? hash = fullCheck ? null : cache.Get(entry.Path, file.Length, file.LastWriteTimeUtc);
                if (hash is null) {
                    hash = Sha256OfFile(file.FullName);
                    cache.Set(entry.Path, file.Length, file.LastWriteTimeUtc, hash);
                }

                if (string.Equals(hash, entry.Sha256, StringComparison.OrdinalIgnoreCase)) {
                    upToDate++;
                }
                else {
                    download.Add(entry);
                }
            }

            bytesDone += entry.Size;
            if (fullCheck) {
                scanProgress?.Report(new ScanProgress(i + 1, fileList.Files.Count, bytesDone, bytesTotal));
            }
        }

        var delete = fileList.Delete.Where(path => {
            string full = PathGuard.Resolve(gameRoot, path);
            return File.Exists(full) || Directory.Exists(full);
        }).ToList();
        return new UpdatePlan(download, delete, upToDate, userKept);
    }

    /// <summary>SHA-256 of a file's contents.</summary>
    /// <param name="path">File path.</param>
    /// <returns>Lowercase hex, as <see cref="HashCache"/> stores it.</returns>
    public static string Sha256OfFile(string path) {
        using FileStream stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}
