/*
 * Keeps the game folder in step with a manifest published in a GitHub repository. UpdateAsync
 * downloads the manifest and selects entries whose local file is missing or differs in size or
 * SHA-256. It downloads those with at most three concurrent transfers, then deletes unlisted files
 * under the system subfolder. VerifyFilesAsync runs the same checks, reports counts, and calls
 * UpdateAsync when any file has a problem. Each file tries two URLs with up to three attempts
 * each, and a download counts only after it verifies. Every manifest path passes through
 * GetLocalPath, which rejects paths that resolve outside the application base directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using L2Updater.Helpers;
using L2Updater.Models;
using System.Net.Http.Headers;

namespace L2Updater.Services
{
    public class UpdaterService : IDisposable
    {
        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;
        private readonly string _basePath;
        private readonly UpdaterConfig _config;
        /// <summary>
        /// Limits how many UpdateSingleFileAsync calls run at once during UpdateFilesAsync.
        /// </summary>
        private readonly SemaphoreSlim _downloadSemaphore;
        private const int MaxConcurrentDownloads = 3;
        private bool _disposed;
        /// <summary>
        /// UpdateFilesAsync resets these, and the parallel download tasks update them under
        /// _progressLock.
        /// </summary>
        private int _totalFiles;
        private int _completedFiles;

        /// <summary>
        /// UpdateFilesAsync raises these from thread-pool tasks, so handlers may run off the
        /// caller's thread.
        /// </summary>
        public event Action<string> OnStatusUpdate;
        public event Action<int> OnProgressUpdate;
        public event Action<string, int, int> OnFileProgressUpdate;
        private readonly object _progressLock = new object();

        public UpdaterService(UpdaterConfig config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            ValidateConfig(config);

            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromMinutes(5) // Increased timeout for large files
            };

            // Use raw.githubusercontent.com with cache-busting
            _baseUrl = $"https://raw.githubusercontent.com/{config.GitHubRepoOwner.Trim()}/{config.GitHubRepoName.Trim()}/{config.Branch.Trim()}";
            // Manifest paths are resolved against the application's base directory, not the
            // current working directory.
            _basePath = AppDomain.CurrentDomain.BaseDirectory;

            _httpClient.DefaultRequestHeaders.Add("User-Agent", "L2Updater");
            // These headers ask caches for fresh content. Each URL also carries a nocache query
            // value built from the current ticks, so two requests never share a URL.
            _httpClient.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue
            {
                NoCache = true,
                NoStore = true,
                MustRevalidate = true,
                MaxAge = TimeSpan.Zero
            };
            _httpClient.DefaultRequestHeaders.Pragma.Add(new NameValueHeaderValue("no-cache"));

            _downloadSemaphore = new SemaphoreSlim(MaxConcurrentDownloads);
        }

        private void ValidateConfig(UpdaterConfig config)
        {
            if (string.IsNullOrEmpty(config.GitHubRepoOwner))
                throw new ArgumentException("GitHubRepoOwner cannot be empty", nameof(config));
            if (string.IsNullOrEmpty(config.GitHubRepoName))
                throw new ArgumentException("GitHubRepoName cannot be empty", nameof(config));
            if (string.IsNullOrEmpty(config.Branch))
                throw new ArgumentException("Branch cannot be empty", nameof(config));
        }

        /// <summary>
        /// Adding the trailing separator stops the prefix check from accepting a sibling folder,
        /// for example base "C:\Game" against "C:\Game2\x". With base "C:\Game\", the path
        /// "..\x.dll" resolves to "C:\x.dll", fails the check and throws. A null path resolves to
        /// the base folder itself.
        /// </summary>
        private string GetLocalPath(string relativePath)
        {
            string baseFull = Path.GetFullPath(_basePath);
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseFull += Path.DirectorySeparatorChar;

            string fullPath = Path.GetFullPath(Path.Combine(baseFull, relativePath ?? string.Empty));
            if (!fullPath.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"File path is outside the game folder: {relativePath}");

            return fullPath;
        }

        /// <summary>
        /// The cheap checks run first: a missing file or a size mismatch decides without hashing,
        /// so only same-size files are read in full. The comparison ignores case because
        /// GetFileHash produces uppercase hex.
        /// </summary>
        private async Task<bool> NeedsUpdate(FileEntry file)
        {
            string localPath = GetLocalPath(file.FilePath);


            if (!File.Exists(localPath)) return true;

            var localFile = new FileInfo(localPath);

            if (localFile.Length != file.FileSize)
                return true;

            string localHash = await GetFileHash(localPath);
            return string.Compare(localHash, file.Sha256Hash, StringComparison.OrdinalIgnoreCase) != 0;
        }

        /// <summary>
        /// An empty manifest, or nothing to update, goes straight to CompleteUpdate and skips
        /// cleanup. Any exception posts "Update failed!" and is rethrown to the caller.
        /// </summary>
        public async Task UpdateAsync()
        {
            try
            {
                OnStatusUpdate?.Invoke("Starting update process...");
                OnProgressUpdate?.Invoke(0);

                var fileChecker = await GetFileCheckerAsync();
                if (fileChecker?.Files == null || fileChecker.Files.Count == 0)
                {
                    CompleteUpdate();
                    return;
                }

                var filesToUpdate = await GetFilesToUpdate(fileChecker.Files);
                if (filesToUpdate.Count == 0)
                {
                    CompleteUpdate();
                    return;
                }

                await UpdateFilesAsync(filesToUpdate);

                // Cleanup after updates
                var validPaths = fileChecker.Files
                    .Select(f => GetLocalPath(f.FilePath))
                    .ToList();
                await CleanupExtraFilesAsync(validPaths);

                CompleteUpdate();
            }
            catch (Exception)
            {
                OnStatusUpdate?.Invoke("Update failed!");
                throw;
            }
        }

        /// <summary>
        /// Checks every manifest entry in order and collects missing and mismatched paths. The
        /// lists only feed the counts in the status message.
        /// </summary>
        public async Task VerifyFilesAsync()
        {
            try
            {
                OnStatusUpdate?.Invoke("Verifying game files...");
                OnProgressUpdate?.Invoke(0);

                var fileChecker = await GetFileCheckerAsync();
                if (fileChecker?.Files == null || fileChecker.Files.Count == 0)
                {
                    OnStatusUpdate?.Invoke("No files to verify");
                    OnProgressUpdate?.Invoke(100);
                    return;
                }

                int filesChecked = 0;
                int totalFiles = fileChecker.Files.Count;
                List<string> missingFiles = new List<string>();
                List<string> corruptedFiles = new List<string>();

                foreach (var file in fileChecker.Files)
                {
                    string localPath = GetLocalPath(file.FilePath);

                    // Check if file exists
                    if (!File.Exists(localPath))
                    {
                        missingFiles.Add(file.FilePath);
                        continue;
                    }

                    // Check file size
                    var fileInfo = new FileInfo(localPath);
                    if (fileInfo.Length != file.FileSize)
                    {
                        corruptedFiles.Add(file.FilePath);
                        continue;
                    }

                    // Verify file hash
                    string localHash = await GetFileHash(localPath);
                    if (string.Compare(localHash, file.Sha256Hash, StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        corruptedFiles.Add(file.FilePath);
                    }

                    // Reached only by files that pass the existence and size checks. With 4
                    // entries, the second counted file gives 2 * 100 / 4 = 50.
                    filesChecked++;
                    int progress = (filesChecked * 100) / totalFiles;
                    OnProgressUpdate?.Invoke(progress);
                }

                // Report results
                if (missingFiles.Count > 0 || corruptedFiles.Count > 0)
                {
                    List<string> statusMessage = new List<string>();
                    if (missingFiles.Count > 0)
                        statusMessage.Add($"Missing files: {missingFiles.Count}");
                    if (corruptedFiles.Count > 0)
                        statusMessage.Add($"Corrupted files: {corruptedFiles.Count}");

                    OnStatusUpdate?.Invoke($"Verification complete. Issues found: {string.Join(", ", statusMessage)}");

                    // Automatically redownload problem files
                    await UpdateAsync();
                }
                else
                {
                    OnStatusUpdate?.Invoke("All files verified successfully!");
                    OnProgressUpdate?.Invoke(100);
                }
            }
            catch (Exception ex)
            {
                OnStatusUpdate?.Invoke($"File verification failed: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// The ticks query value makes each request URL unique. Network and parse errors are
        /// rethrown wrapped with context.
        /// </summary>
        private async Task<FileCheckerInfo> GetFileCheckerAsync()
        {
            try
            {
                string filecheckerUrl = $"{_baseUrl}/{_config.FileCheckerJsonPath}?nocache={DateTime.UtcNow.Ticks}";

                var json = await _httpClient.GetStringAsync(filecheckerUrl);

                return JsonHelper.Deserialize<FileCheckerInfo>(json);
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to fetch file checker: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Runs sequentially, awaiting each file's check (which may hash the file) before moving to
        /// the next.
        /// </summary>
        private async Task<List<FileEntry>> GetFilesToUpdate(List<FileEntry> allFiles)
        {

            var filesToUpdate = new List<FileEntry>();

            foreach (var file in allFiles)
            {
                if (await NeedsUpdate(file))
                {
                    filesToUpdate.Add(file);
                }
            }

            return filesToUpdate;
        }

        /// <summary>
        /// The semaphore is acquired in the loop before each task starts, so no more than three run
        /// at once, and finally releases it even on failure. A failed file does not advance the
        /// count. Progress maps into 20–90: with 7 files, the third completion gives 20 + 3 * 70 /
        /// 7 = 50. Task.WhenAll rethrows after every task has finished.
        /// </summary>
        private async Task UpdateFilesAsync(List<FileEntry> files)
        {
            _completedFiles = 0;
            _totalFiles = files.Count;
            var tasks = new List<Task>();
            OnProgressUpdate?.Invoke(20);

            foreach (var file in files)
            {
                await _downloadSemaphore.WaitAsync();

                tasks.Add(Task.Run(async () =>
                {
                    try
                    {
                        await UpdateSingleFileAsync(file);
                        lock (_progressLock)
                        {
                            _completedFiles++;
                            var progress = 20 + ((_completedFiles * 70) / _totalFiles);
                            OnProgressUpdate?.Invoke(progress);
                        }
                    }
                    finally
                    {
                        _downloadSemaphore.Release();
                    }
                }));
            }

            await Task.WhenAll(tasks);
            OnProgressUpdate?.Invoke(90);
        }

        private async Task UpdateSingleFileAsync(FileEntry file)
        {
            string localPath = GetLocalPath(file.FilePath);
            string localFolder = Path.GetDirectoryName(localPath);

            if (!Directory.Exists(localFolder))
            {
                Directory.CreateDirectory(localFolder);
            }

            // Turns a manifest path into a URL path. For example, "\system\a.dat" becomes
            // "system/a.dat".
            string normalizedPath = file.FilePath.TrimStart('\\', '/').Replace('\\', '/');

            // The "updater/" subfolder is tried first, then the repository root. With three
            // attempts each, one file may be requested up to six times.
            string[] urlsToTry = new[]
            {
        $"{_baseUrl}/updater/{normalizedPath}?nocache={DateTime.UtcNow.Ticks}",
        $"{_baseUrl}/{normalizedPath}?nocache={DateTime.UtcNow.Ticks}"
    };

            Exception lastException = null;

            foreach (var url in urlsToTry)
            {
                try
                {
                    await DownloadFileWithRetry(url, localPath, file);
                    return;
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    continue;
                }
            }

            // Keeps the last failure as the inner exception, so the cause from the root-URL
            // attempt is preserved.
            throw new Exception($"Failed to download {file.FilePath} from all possible locations", lastException);
        }



        /// <summary>
        /// Each attempt reopens the file with FileMode.Create, which truncates any partial data. An
        /// attempt succeeds only on a success status code and a passing VerifyDownloadedFile.
        /// Failed attempts retry at once with no delay, and the last failure propagates.
        /// </summary>
        private async Task DownloadFileWithRetry(string url, string localPath, FileEntry file, int maxRetries = 3)
        {
            int attempt = 1;
            while (attempt <= maxRetries)
            {
                try
                {
                    using (var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                    {
                        response.EnsureSuccessStatusCode();

                        using (var fs = new FileStream(localPath, FileMode.Create))
                        using (var stream = await response.Content.ReadAsStreamAsync())
                        {
                            var buffer = new byte[8192];
                            var totalBytesRead = 0L;
                            // Falls back to the manifest size when the response has no
                            // Content-Length. For example, 4096 of 16384 bytes reports 25.
                            var contentLength = response.Content.Headers.ContentLength ?? file.FileSize;
                            int bytesRead;

                            while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                            {
                                await fs.WriteAsync(buffer, 0, bytesRead);
                                totalBytesRead += bytesRead;

                                if (contentLength > 0)
                                {
                                    var progress = (int)((totalBytesRead * 100) / contentLength);
                                    OnFileProgressUpdate?.Invoke(file.FilePath, progress, 100);
                                }
                            }
                        }
                    }

                    // Verify downloaded file
                    if (await VerifyDownloadedFile(localPath, file))
                    {
                        break; // Success
                    }
                    else
                    {
                        throw new Exception("File verification failed");
                    }
                }
                catch (Exception)
                {
                    if (attempt == maxRetries)
                        throw; // Give up after max retries

                    attempt++;
                }
            }
        }

        /// <summary>
        /// Compares size first so that a short or long file is rejected without hashing.
        /// </summary>
        private async Task<bool> VerifyDownloadedFile(string localPath, FileEntry file)
        {
            var localFile = new FileInfo(localPath);
            if (localFile.Length != file.FileSize)
                return false;

            string hash = await GetFileHash(localPath);
            return string.Compare(hash, file.Sha256Hash, StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// Returns 64 uppercase hex characters with the dashes removed. The hash is computed inside
        /// Task.Run so the awaiting caller is not blocked while the file is read.
        /// </summary>
        private async Task<string> GetFileHash(string filePath)
        {
            using (var sha256 = SHA256.Create())
            using (var stream = File.OpenRead(filePath))
            {
                return BitConverter.ToString(await Task.Run(() => sha256.ComputeHash(stream))).Replace("-", "");
            }
        }

        private void CompleteUpdate()
        {
            OnStatusUpdate?.Invoke("Update complete! Ready to play!");
            OnProgressUpdate?.Invoke(100);
            // An empty path with 100 tells listeners that per-file progress is finished.
            OnFileProgressUpdate?.Invoke("", 100, 100);
        }

        /// <summary>
        /// Only files under the system subfolder of the base directory are candidates. Files ending
        /// in .log, .exe, .config or .json are always kept, and any other file not in validPaths is
        /// deleted. The first failure, such as a locked file, stops the loop and is rethrown
        /// wrapped.
        /// </summary>
        private async Task CleanupExtraFilesAsync(List<string> validPaths)
        {
            try
            {
                OnStatusUpdate?.Invoke("Cleaning up...");
                var allFiles = Directory.GetFiles(_basePath, "*.*", SearchOption.AllDirectories);
                // The trailing separator keeps a sibling such as "system_backup" out of the cleanup.
                string systemFolderPath = Path.Combine(_basePath, "system") + Path.DirectorySeparatorChar;

                foreach (var file in allFiles)
                {
                    if (!file.StartsWith(systemFolderPath, StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (file.EndsWith(".log", StringComparison.OrdinalIgnoreCase) ||
                        file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                        file.EndsWith(".config", StringComparison.OrdinalIgnoreCase) ||
                        file.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                        continue;


                    // Both sides are full paths, compared ignoring case as the file system does, so
                    // a manifest path's separators or letter case do not get a listed file deleted.
                    if (!validPaths.Contains(file, StringComparer.OrdinalIgnoreCase))
                    {
                        File.Delete(file);
                    }
                }
                OnProgressUpdate?.Invoke(100);
            }
            catch (Exception ex)
            {
                throw new Exception($"Error during system folder cleanup: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Disposes the HttpClient and the semaphore once. Later calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _httpClient?.Dispose();
                _downloadSemaphore?.Dispose();
                _disposed = true;
            }
        }
    }
}
