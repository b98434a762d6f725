using System.Reflection;

namespace L2Updater.Core;

/// <summary>
/// Replaces the updater's own executable with the build the manifest names: the candidate is downloaded beside
/// the exe as <c>&lt;exe&gt;.new</c>, checked against the manifest's size and SHA-256, then swapped in while the old
/// exe moves to <c>&lt;exe&gt;.old</c>, which the next start removes.
/// </summary>
public sealed class SelfUpdater {
    private readonly HttpClient _http;

    /// <summary>Initializes a new instance of the <see cref="SelfUpdater"/> class.</summary>
    /// <param name="http">HTTP client used for the download.</param>
    public SelfUpdater(HttpClient http) {
        _http = http;
    }

    /// <summary>Removes what an earlier self-update left beside <paramref name="exe"/> (the old exe, a stale candidate).</summary>
    /// <param name="exe">Path of the running executable.</param>
    public static void CleanUp(string exe) {
        foreach (string leftover in new[] { exe + ".old", exe + ".new" }) {
            try {
                if (File.Exists(leftover)) {
                    File.Delete(leftover);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
                // still locked by the exiting old process: removed on a later start
            }
        }
    }

    /// <summary>
    /// Whether <paramref name="exe"/> is this program's own executable, so replacing it replaces the program. A
    /// runtime that hosts the program (Mono's <c>mono-sgen</c>) is not.
    /// </summary>
    /// <param name="exe">The process path, or null when unknown.</param>
    /// <returns>True when the file exists and is the entry assembly.</returns>
    public static bool CanReplaceSelf(string? exe) {
        string? entry = Assembly.GetEntryAssembly()?.Location;
        return !string.IsNullOrEmpty(exe) && !string.IsNullOrEmpty(entry) && File.Exists(exe)
            && string.Equals(Path.GetFullPath(exe), Path.GetFullPath(entry), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Compares dotted versions, missing parts counting as 0 ("1.2" equals "1.2.0"). A current version that is
    /// unknown ("?") is older than any valid candidate; an invalid candidate is never newer.
    /// </summary>
    /// <param name="current">Version of the running build.</param>
    /// <param name="candidate">Version the manifest offers.</param>
    /// <returns>True when <paramref name="candidate"/> is newer.</returns>
    public static bool IsNewer(string current, string candidate) {
        if (!Version.TryParse(candidate, out Version? next)) {
            return false;
        }

        return !Version.TryParse(current, out Version? now) || Normalize(next) > Normalize(now);
    }

    private static Version Normalize(Version version) =>
        new(version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision));

    /// <summary>Downloads the build <paramref name="info"/> describes to <c>&lt;exe&gt;.new</c> and checks it.</summary>
    /// <param name="info">The manifest's updater entry.</param>
    /// <param name="exe">Path of the running executable.</param>
    /// <param name="progress">Reports cumulative bytes downloaded.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Path of the checked candidate.</returns>
    /// <exception cref="UpdateException">The download failed, or its size or hash differs from the manifest.</exception>
    public async Task<string> DownloadAsync(UpdaterInfo info, string exe, IProgress<long>? progress = null, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(info);
        ArgumentNullException.ThrowIfNull(exe);

        string candidate = exe + ".new";
        long downloaded = 0;
        try {
            using HttpResponseMessage response = await _http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode) {
                throw new UpdateException($"{info.Url}: HTTP {(int)response.StatusCode}");
            }

            using (Stream body = await response.Content.ReadAsStreamAsync(cancellationToken))
            using (var file = new FileStream(candidate, FileMode.Create, FileAccess.Write, FileShare.None)) {
                var buffer = new byte[81920];
                int read;
                while ((read = await body.ReadAsync(buffer, cancellationToken)) > 0) {
                    downloaded += read;
                    // more than the manifest announced: no need to read the rest
                    if (downloaded > info.Size) {
                        break;
                    }

                    await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    progress?.Report(downloaded);
                }
            }
        }
        catch (HttpRequestException exception) {
            TryDelete(candidate);
            throw new UpdateException($"{info.Url}: {exception.Message}");
        }
        catch {
            TryDelete(candidate);
            throw;
        }

        if (downloaded != info.Size || !string.Equals(UpdatePlanner.Sha256OfFile(candidate), info.Sha256, StringComparison.OrdinalIgnoreCase)) {
            TryDelete(candidate);
            throw new UpdateException($"The updater {info.Version} does not match its size or SHA-256.");
        }

        return candidate;
    }

    /// <summary>Moves <paramref name="exe"/> to <c>exe + ".old"</c> and <paramref name="candidate"/> to <paramref name="exe"/>.</summary>
    /// <param name="exe">Path of the running executable.</param>
    /// <param name="candidate">Checked candidate from <see cref="DownloadAsync"/>.</param>
    public static void Replace(string exe, string candidate) {
        string old = exe + ".old";
        File.Move(exe, old, overwrite: true);
        try {
            File.Move(candidate, exe);
        }
        catch {
            // put the running build back so the program still starts
            File.Move(old, exe);
            throw;
        }
    }

    private static void TryDelete(string path) {
        try {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
            // best effort: CleanUp removes it on the next start
        }
    }
}
