using System.Security.Cryptography;

namespace L2Updater.Core;

/// <summary>
/// One update run as the window drives it: load and verify the signed manifest, load and verify a client's file
/// list, then bring the client's folder up to that list (plan, download from the mirrors, delete, record hashes).
/// </summary>
public sealed class UpdateSession {
    /// <summary>Game-relative path of the folder's hash cache.</summary>
    private const string CacheFile = ".l2updater/hashes.json";

    private readonly HttpClient _http;
    private readonly SignatureVerifier _verifier;

    /// <summary>Initializes a new instance of the <see cref="UpdateSession"/> class.</summary>
    /// <param name="http">HTTP client used for the manifest, the file lists and the mirrors.</param>
    /// <param name="verifier">Verifier holding the trusted keys.</param>
    public UpdateSession(HttpClient http, SignatureVerifier verifier) {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(verifier);
        _http = http;
        _verifier = verifier;
    }

    /// <summary>Fetches the manifest and its signature (<c>&lt;url&gt;.sig</c>), verifies and parses it.</summary>
    /// <param name="url">Manifest address.</param>
    /// <param name="lastSerial">Highest serial accepted before; a lower one is a rollback.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The verified manifest.</returns>
    /// <exception cref="ManifestException">Not signed by a trusted key, malformed, rolled back or expired.</exception>
    /// <exception cref="UpdateException">The server could not be reached.</exception>
    public async Task<Manifest> LoadManifestAsync(string url, long lastSerial, CancellationToken cancellationToken = default) {
        byte[] json = await GetBytesAsync(url, cancellationToken);
        string keyId = await VerifyAsync(url, json, cancellationToken);
        Manifest manifest = ManifestParser.ParseManifest(json);
        if (manifest.KeyId != keyId) {
            throw new ManifestException("key_id does not name the key that signed the manifest");
        }

        if (manifest.Serial < lastSerial) {
            throw new ManifestException($"manifest serial {manifest.Serial} is older than {lastSerial}");
        }

        if (manifest.ExpiresAt is { } expiresAt && expiresAt <= DateTimeOffset.UtcNow) {
            throw new ManifestException("manifest expired at " + expiresAt.ToString("o"));
        }

        return manifest;
    }

    /// <summary>
    /// Fetches <paramref name="client"/>'s file list. With <see cref="ClientInfo.FilesSha256"/> the bytes must hash
    /// to it; without, the list carries its own signature at <c>&lt;files&gt;.sig</c>, checked like the manifest's.
    /// </summary>
    /// <param name="client">Client from the verified manifest.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The verified file list.</returns>
    /// <exception cref="ManifestException">The list does not match its hash or signature, or is malformed.</exception>
    /// <exception cref="UpdateException">The server could not be reached.</exception>
    public async Task<FileList> LoadFileListAsync(ClientInfo client, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(client);
        byte[] json = await GetBytesAsync(client.Files, cancellationToken);
        string? keyId = null;
        if (client.FilesSha256 is not null) {
            if (Convert.ToHexString(SHA256.HashData(json)).ToLowerInvariant() != client.FilesSha256) {
                throw new ManifestException("file list of " + client.Id + " does not match files_sha256");
            }
        }
        else {
            keyId = await VerifyAsync(client.Files, json, cancellationToken);
        }

        FileList fileList = ManifestParser.ParseFileList(json, client.Id);
        if (keyId is not null && fileList.KeyId != keyId) {
            throw new ManifestException("key_id does not name the key that signed the file list");
        }

        return fileList;
    }

    /// <summary>
    /// Brings <paramref name="folder"/> up to <paramref name="fileList"/>: plans with the folder's hash cache,
    /// downloads each planned file from the client's mirrors, deletes the planned deletions, and saves the cache.
    /// </summary>
    /// <param name="client">Client whose mirrors serve the files.</param>
    /// <param name="fileList">Verified file list of the client.</param>
    /// <param name="folder">Game folder (absolute).</param>
    /// <param name="fullCheck">Rehash every file instead of trusting the cache.</param>
    /// <param name="progress">Reports the current file and bytes cumulated over the whole run.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <param name="scanProgress">Progress of the full check.</param>
    /// <param name="pause">Optional gate whose closed state suspends the downloads.</param>
    /// <returns>The counts of the run.</returns>
    /// <exception cref="UpdateException">A file could not be downloaded, replaced or deleted.</exception>
    /// <exception cref="UnsafePathException">A listed path escapes the game folder.</exception>
    public async Task<UpdateResult> UpdateAsync(ClientInfo client, FileList fileList, string folder, bool fullCheck,
        IProgress<UpdateProgress>? progress, CancellationToken cancellationToken = default,
        IProgress<ScanProgress>? scanProgress = null, PauseGate? pause = null) {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(fileList);
        ArgumentNullException.ThrowIfNull(folder);

        string cacheFile = Path.Combine(folder, CacheFile.Replace('/', Path.DirectorySeparatorChar));
        HashCache cache = HashCache.Load(cacheFile);
        try {
            UpdatePlan plan = await Task.Run(() => UpdatePlanner.Plan(fileList, folder, cache, fullCheck, scanProgress, cancellationToken), cancellationToken);

            var downloader = new FileDownloader(_http);
            long bytesTotal = plan.Download.Sum(entry => entry.Size), bytesBefore = 0;
            for (int i = 0; i < plan.Download.Count; i++) {
                FileEntry entry = plan.Download[i];
                int index = i + 1;
                long before = bytesBefore;
                if (pause is not null) {
                    await pause.WaitAsync(cancellationToken);
                }

                progress?.Report(new UpdateProgress(index, plan.Download.Count, entry.Path, before, bytesTotal));
                var fileProgress = new InlineProgress(done =>
                    progress?.Report(new UpdateProgress(index, plan.Download.Count, entry.Path, before + done, bytesTotal)));
                await Task.Run(() => downloader.DownloadAsync(entry, client.BaseUrls, folder, fileProgress, cancellationToken, pause), cancellationToken);

                var file = new FileInfo(PathGuard.Resolve(folder, entry.Path));
                cache.Set(entry.Path, file.Length, file.LastWriteTimeUtc, entry.Sha256);
                bytesBefore += entry.Size;
            }

            foreach (string path in plan.Delete) {
                Delete(PathGuard.Resolve(folder, path), path);
            }

            return new UpdateResult(plan.Download.Count, plan.Delete.Count, plan.UpToDate, plan.UserKept);
        }
        finally {
            // hashes computed so far stay useful even when the run failed
            try {
                cache.Save(cacheFile);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
                // the cache only saves time: the next run hashes again
            }
        }
    }

    private static void Delete(string fullPath, string path) {
        try {
            if (Directory.Exists(fullPath)) {
                Directory.Delete(fullPath, recursive: true);
            }
            else if (File.Exists(fullPath)) {
                File.SetAttributes(fullPath, FileAttributes.Normal);
                File.Delete(fullPath);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
            throw new UpdateException($"Failed to delete '{path}'. Please close the game and try again: " + exception.Message);
        }
    }

    private async Task<string> VerifyAsync(string url, byte[] data, CancellationToken cancellationToken) {
        byte[] signature = await GetBytesAsync(url + ".sig", cancellationToken);
        return _verifier.Verify(data, signature)
            ?? throw new ManifestException("signature of " + url + " is not from a trusted key");
    }

    private async Task<byte[]> GetBytesAsync(string url, CancellationToken cancellationToken) {
        try {
            using HttpResponseMessage response = await _http.GetAsync(url, cancellationToken);
            if (!response.IsSuccessStatusCode) {
                throw new UpdateException($"{url}: HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
            }

            return await response.Content.ReadAsByteArrayAsync(cancellationToken);
        }
        catch (HttpRequestException exception) {
            throw new UpdateException($"Cannot reach {url}: {exception.GetBaseException().Message}");
        }
    }

    /// <summary>Reports on the calling thread, so cumulated figures keep their order.</summary>
    private sealed class InlineProgress : IProgress<long> {
        private readonly Action<long> _report;

        public InlineProgress(Action<long> report) {
            _report = report;
        }

        public void Report(long value) => _report(value);
    }
}
