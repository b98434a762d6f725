using System.Net;
using System.Net.Http.Headers;

namespace L2Updater.Core;

/// <summary>
/// Downloads plan entries from HTTPS mirrors with resume (HTTP Range), SHA-256 verification
/// and a mirror fallback chain. A downloaded file replaces its target only after the size and
/// hash match the manifest.
/// </summary>
public sealed class FileDownloader {
    /// <summary>
    /// Game-relative folder that holds partial downloads (<c>&lt;sha256&gt;.part</c>) while they are in progress.
    /// </summary>
    public const string TempFolder = ".l2updater/tmp";

    private readonly HttpClient _http;

    /// <summary>Initializes a new instance of the <see cref="FileDownloader"/> class.</summary>
    /// <param name="http">HTTP client used for the mirrors.</param>
    public FileDownloader(HttpClient http) {
        _http = http;
    }

    /// <summary>
    /// Builds the full URL for a relative path: each path segment is escaped, the base URL joined with '/'.
    /// </summary>
    /// <param name="baseUrl">Mirror base URL.</param>
    /// <param name="relativePath">Already-validated relative path with '/' separators.</param>
    /// <returns>Absolute URL.</returns>
    public static string UrlOf(string baseUrl, string relativePath) {
        // Each segment is escaped on its own so the '/' separators survive, e.g. "a b/c#.dat"
        // becomes "a%20b/c%23.dat".
        string escaped = string.Join('/', relativePath.Split('/').Select(Uri.EscapeDataString));
        return (baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/") + escaped;
    }

    /// <summary>
    /// Downloads <paramref name="entry"/> into <paramref name="gameRoot"/>, trying each HTTPS mirror in order: resume
    /// partial data, verify size and SHA-256, then move the file into place. When the <paramref name="pause" /> gate
    /// is closed before the file is complete, its .part keeps what it has and the download resumes from the same
    /// mirror once the gate reopens. A mirror that fails, or whose data does not match size or hash, is dropped
    /// for the next one.
    /// </summary>
    /// <param name="entry">Planned download (path, size, sha256).</param>
    /// <param name="baseUrls">Mirror base URLs, tried in order.</param>
    /// <param name="gameRoot">Game directory (absolute).</param>
    /// <param name="progress">Reports cumulative bytes downloaded after each chunk.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <param name="pause">Optional gate whose closed state suspends the download.</param>
    /// <returns>A task that completes when the file is in place.</returns>
    public async Task DownloadAsync(FileEntry entry, IReadOnlyList<string> baseUrls,
        string gameRoot, IProgress<long>? progress = null, CancellationToken cancellationToken = default, PauseGate? pause = null) {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(baseUrls);
        ArgumentNullException.ThrowIfNull(gameRoot);

        string target = PathGuard.Resolve(gameRoot, entry.Path);
        string partDir = Path.Combine(gameRoot, TempFolder.Replace('/', Path.DirectorySeparatorChar));
        // The .part is named by the expected hash, so a manifest change to a new hash never
        // resumes onto bytes of the old content.
        string partFile = Path.Combine(partDir, entry.Sha256 + ".part");
        bool success = false;

        foreach (string baseUrl in baseUrls) {
            cancellationToken.ThrowIfCancellationRequested();
            // Unparsable or non-HTTPS mirrors are skipped silently; if every mirror is skipped,
            // the result is the same UpdateException as when all of them fail.
            if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out Uri? parsed)
                || !string.Equals(parsed.Scheme, "https", StringComparison.OrdinalIgnoreCase)) {
                continue;
            }

            AttemptResult result;
            // A paused attempt retries the same mirror after the gate reopens; only Failed moves
            // on to the next mirror.
            do {
                if (pause is not null) {
                    await pause.WaitAsync(cancellationToken);
                }
                result = await TryMirrorAsync(entry, baseUrl, partDir, partFile, progress, cancellationToken, pause);
            } while (result == AttemptResult.Paused);

            if (result == AttemptResult.Done) {
                success = true;
                break;
            }
        }

        // When every mirror has failed, the .part is removed so the next run starts from zero.
        if (!success) {
            TryDeleteFile(partFile);
            throw new UpdateException($"Failed to download '{entry.Path}' from any mirror.");
        }

        try {
            string? directory = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(directory)) {
                Directory.CreateDirectory(directory);
            }

            // File.Move overwrites on .NET 5+ (maps to MoveFileEx with replace semantics)
            if (File.Exists(target)) {
                // Clears ReadOnly first, because a read-only target would make the overwriting
                // move below fail.
                FileAttributes attributes = File.GetAttributes(target);
                if ((attributes & FileAttributes.ReadOnly) != 0) {
                    File.SetAttributes(target, attributes & ~FileAttributes.ReadOnly);
                }
            }

            // Runs only after size and hash were verified, so the target is never replaced by
            // unverified data.
            File.Move(partFile, target, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
            TryDeleteFile(partFile);
            throw new UpdateException($"Failed to replace '{entry.Path}'. Please close the game and try again: " + exception.Message);
        }
    }

    private enum AttemptResult { Done, Failed, Paused }

    private async Task<AttemptResult> TryMirrorAsync(FileEntry entry, string baseUrl,
        string partDir, string partFile, IProgress<long>? progress, CancellationToken cancellationToken, PauseGate? pause) {
        Directory.CreateDirectory(partDir);

        long existingLength = 0;
        if (File.Exists(partFile)) {
            var info = new FileInfo(partFile);
            // A .part already at or over the manifest size cannot be resumed with a Range request,
            // so it is discarded and the download restarts at byte 0.
            if (info.Length >= entry.Size) {
                TryDeleteFile(partFile);
            }
            else {
                existingLength = info.Length;
            }
        }

        string url = UrlOf(baseUrl, entry.Path);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (existingLength > 0) {
            request.Headers.Range = new RangeHeaderValue(existingLength, null);
        }

        HttpResponseMessage response;
        try {
            response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        }
        catch (HttpRequestException) {
            TryDeleteFile(partFile);
            return AttemptResult.Failed;
        }

        using (response) {
            bool append;
            // A 206 is accepted only when a Range was sent; a 206 to a plain request, or any other
            // status, fails the mirror.
            if (existingLength > 0 && response.StatusCode == HttpStatusCode.PartialContent) {
                append = true;
            }
            else if (response.StatusCode == HttpStatusCode.OK) {
                append = false; // server ignored the Range header: start over
                // Resetting to zero pairs with FileMode.Create below, which truncates the stale
                // .part before the full body is written.
                existingLength = 0;
            }
            else {
                TryDeleteFile(partFile);
                return AttemptResult.Failed;
            }

            long downloaded = existingLength;
            bool mirrorFailed = false;
            bool paused = false;
            try {
                using (Stream responseStream = await response.Content.ReadAsStreamAsync(cancellationToken))
                using (var fileStream = new FileStream(partFile, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None)) {
                    var buffer = new byte[81920];
                    while (true) {
                        // check the gate between reads: a pause keeps the .part and the caller resumes or cancels;
                        // a fully downloaded file goes on to verification
                        if (pause is not null && pause.IsPaused && downloaded < entry.Size) {
                            paused = true;
                            break;
                        }

                        int read = await responseStream.ReadAsync(buffer, cancellationToken);
                        if (read == 0) {
                            break;
                        }

                        downloaded += read;
                        // a server that keeps streaming past the manifest size is treated as a failed mirror
                        if (downloaded > entry.Size) {
                            // The chunk that overflows is never written, so the .part never grows
                            // past the manifest size.
                            mirrorFailed = true;
                            break;
                        }

                        await fileStream.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                        progress?.Report(downloaded);
                    }
                }

                // A zero-byte file never reaches Report inside the loop, so 0 is reported once
                // here.
                if (entry.Size == 0 && downloaded == 0) {
                    progress?.Report(0);
                }
            }
            catch (Exception exception) when (exception is HttpRequestException or IOException) {
                // A connection dropped mid-stream fails this mirror and deletes its .part; the
                // next mirror starts from zero.
                mirrorFailed = true;
            }

            if (paused) {
                return AttemptResult.Paused;
            }

            // A stream that ends early (downloaded < Size) is a failure too, not a partial
            // success.
            if (mirrorFailed || downloaded != entry.Size) {
                TryDeleteFile(partFile);
                return AttemptResult.Failed;
            }

            // The comparison ignores case, so the manifest may list the hash in upper- or
            // lowercase hex.
            if (!string.Equals(UpdatePlanner.Sha256OfFile(partFile), entry.Sha256, StringComparison.OrdinalIgnoreCase)) {
                TryDeleteFile(partFile);
                return AttemptResult.Failed;
            }

            return AttemptResult.Done;
        }
    }

    private static void TryDeleteFile(string path) {
        try {
            if (File.Exists(path)) {
                FileAttributes attributes = File.GetAttributes(path);
                if ((attributes & FileAttributes.ReadOnly) != 0) {
                    File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
                }

                File.Delete(path);
            }
        }
        catch {
            // best effort: a stale temp file is harmless, a locked one is cleaned up next run
        }
    }
}
