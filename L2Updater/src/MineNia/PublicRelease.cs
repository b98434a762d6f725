/*
 * Keeps locally installed files matched to entries served from one fixed patch root, comparing
 * each by exact size and SHA-256 before any download. PreparePlay reads the startup manifest,
 * picks the protected programs through FindProgram, and hashes them under a shared folder lease.
 * It replaces mismatches under an exclusive lease, and only when at least one file differs.
 * StageLauncherUpdate holds a per-install cache lock while it checks the version feed and makes
 * sure a verified helper and the new launcher are in the cache. FileMatches is the single
 * size-and-hash test that every path shares.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Security.Cryptography;

namespace MineNia;

/// <summary>Pinned network identities and artifact checks for the public Nova release.</summary>
static class PublicRelease
{
    /// <summary>
    /// Every manifest, feed and download URL accepted here must resolve under this root, which
    /// FindProgram and CheckLauncherUpdate enforce with IsBaseOf.
    /// </summary>
    static readonly Uri PatchRoot = new("https://updates.example/patch/");
    internal static void InstallConfiguration(string directory)
    {
        string destination = Nova.Local.Under(directory, "nova-deployment.json");
        // A concurrent first launch may have installed the configuration
        // while this process was preparing it. Never replace an existing file.
        if (File.Exists(destination)) return;
        // A GUID in "N" format gives each process its own temp name in the same folder as the
        // destination, so concurrent installers never share a temp file and the later move stays
        // in one directory.
        string temp = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // Write the built-in configuration to a temporary file, then
            // atomically publish it. A concurrent competing writer is not a
            // failure: the destination is always a complete file or still
            // absent for a retry on the next launch.
            using var embedded = Assembly.GetExecutingAssembly().GetManifestResourceStream("nova-deployment.json")
                ?? throw new InvalidDataException("Missing built-in Nova configuration.");
            // CreateNew makes the open fail rather than reuse an existing file, and the inner
            // using closes the stream before the move.
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                embedded.CopyTo(output);
            // File.Move without overwrite throws if a peer won the race, and that case is
            // swallowed only when the destination now exists; the finally then deletes whichever
            // temp file remains, which is harmless after a successful move.
            try { File.Move(temp, destination); }
            catch (IOException) when (File.Exists(destination)) { /* The peer published a valid file. */ }
        }
        finally { File.Delete(temp); }
    }

    /// <summary>
    /// Verifies the anti-cheat executable, the game launcher, and its
    /// protected support files against the public patch before every launch,
    /// replacing any that do not match.
    /// </summary>
    internal static async Task PreparePlay(HttpClient http, string install, string game, Nova.Deployment deployment)
    {
        // The with-expression copies the deployment but forces the manifest URL to the pinned
        // root, so whatever manifest URL the configuration holds never affects which startup
        // manifest is read.
        var startupDeployment = deployment with
        {
            ManifestUrl = new Uri(PatchRoot, "manifest.json")
        };
        var patcher = new Nova.Patcher(http, startupDeployment);
        // Reading the manifest runs on the thread pool so the synchronous call does not block the
        // caller's thread.
        var manifest = await Task.Run(() => patcher.ReadStartupManifest(game));
        var anticheat = FindProgram(manifest, "NovaAntiCheat.exe");
        var launcher = FindProgram(manifest, deployment.PlayExecutable);
        // The support files are looked up next to the launcher, so a launcher entry without a
        // directory part cannot be resolved.
        var system = Path.GetDirectoryName(launcher.Path) ?? throw new InvalidDataException("Missing game system path.");
        var support = new[] { "Interface.u", "NovaSlot1.ini", "NovaSlot2.ini", "L2.bin" }
            .Select(name => FindProgram(manifest, Nova.Local.Relative(Path.Combine(system, name))))
            .ToArray();
        // The support files and the launcher are checked under the game folder, while the
        // anti-cheat executable is checked under the install folder.
        var required = support.Append(launcher).Select(file => (game, file))
            .Append((install, anticheat)).ToArray();

        // Hold the shared per-folder lease while hashing, and the exclusive
        // lease while streaming replacements. Already-current files are only read.
        using (Nova.GameInstance.ShareFolder(game))
        {
            var current = true;
            // The first mismatch stops the scan, because one stale file is enough to require the
            // exclusive pass.
            foreach (var file in required) if (!await FileMatches(file.Item1, file.Item2.Path, file.Item2)) { current = false; break; }
            if (current) return;
        }
        FileStream lease;
        // If another process still holds the folder open, the sharing violation is rethrown with a
        // message asking the user to close the games.
        try { lease = Nova.Local.Lease(game); }
        catch (IOException exception) when (Nova.GameInstance.IsSharingViolation(exception))
        { throw new IOException("Close the games in this folder before updating the protected files.", exception); }
        // EnsureFile hashes every file again under the exclusive lease, since files may have
        // changed after the shared lease was released.
        using (lease)
            foreach (var file in required) await EnsureFile(http, file.Item1, file.Item2.Path, file.Item2);
    }

    /// <summary>
    /// Launcher-managed protected files must be listed in the public patch
    /// manifest, be served from the pinned patch root, and have a bounded size.
    /// </summary>
    static Nova.PatchFile FindProgram(Nova.Manifest manifest, string path) =>
        (manifest.Files.SingleOrDefault(file => file.Path.Equals(path, StringComparison.OrdinalIgnoreCase)) ??
            throw new InvalidDataException("Public patch manifest is missing " + path)) switch
        {
            { Size: > 0 and <= MaxExecutableBytes } file when PatchRoot.IsBaseOf(file.Url) => file,
            _ => throw new InvalidDataException("Invalid public program entry for " + path)
        };

    /// <summary>Verifies and atomically replaces one launcher-owned program file.</summary>
    internal static async Task EnsureFile(HttpClient http, string root, string name, Nova.PatchFile file)
    { if (!await FileMatches(root, name, file)) await Nova.Patcher.DownloadVerified(http, file, root, name); }

    static async Task<bool> FileMatches(string root, string name, Nova.PatchFile file)
    {
        var destination = Nova.Local.Under(root, name);
        // The existence and size checks short-circuit, so a file is only hashed when its length
        // already equals the manifest size.
        // A same-size but altered file is never tolerated.
        return File.Exists(destination) && new FileInfo(destination).Length == file.Size &&
            file.Sha256.Equals(await Nova.Local.FileHash(destination), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads the pinned launcher version feed and rejects malformed update
    /// metadata. Returns null when the installed launcher is current.
    /// </summary>
    internal static async Task<LauncherFeed?> CheckLauncherUpdate(HttpClient http, Version installed, CancellationToken token = default)
    {
        // A JSON body of null is rejected here, before any field is read.
        var feed = await http.GetFromJsonAsync<LauncherFeed>(new Uri(PatchRoot, "launcher_version.json"), Nova.Deployment.Json, token)
            ?? throw new InvalidDataException("Invalid launcher version feed.");
        if (!Version.TryParse(feed.Version, out var version)) throw new InvalidDataException("Invalid launcher version feed.");
        if (version <= installed) return null;
        // The URL must be absolute, carry no user info and sit under the patch root; the size must
        // be 1 to 268,435,456 bytes; the hash must be exactly 64 hex digits.
        if (feed.Url is not { IsAbsoluteUri: true, UserInfo.Length: 0 } || !PatchRoot.IsBaseOf(feed.Url) ||
            feed.Size is <= 0 or > MaxExecutableBytes || !Regex.IsMatch(feed.Sha256 ?? "", @"\A[0-9a-fA-F]{64}\z"))
            throw new InvalidDataException("Invalid launcher update metadata.");
        return feed;
    }

    internal sealed record LauncherFeed(string Version, Uri Url, string Sha256, long Size);
    const string HelperName = "L2UpdaterSelfUpdateHelper.exe";
    /// <summary>
    /// FileMatches compares this hash without regard to letter case.
    /// </summary>
    const string HelperHash = "001eb04693fa8b1d489a5d7cdff399d039bc5994f489dabddaac39195ba599bc";
    // A pinned self-update helper.
    static readonly Nova.PatchFile PinnedHelper = new(HelperName,
        32276881, HelperHash,
        new Uri(PatchRoot, "releases/minenia-1.0.63-guard-1.0.58/" + HelperName));
    /// <summary>
    /// 256 × 1024 × 1024 = 268,435,456 bytes, the upper bound for both manifest programs and
    /// launcher updates.
    /// </summary>
    const int MaxExecutableBytes = 256 * 1024 * 1024;
    const string StagedLauncher = "launcher.staged";
    const string HandoffLauncher = "launcher.pending";

    /// <summary>
    /// Each install folder gets its own cache directory under the shared state directory, keyed by
    /// FolderKey.
    /// </summary>
    static string LauncherCache(string install) => Nova.Local.Under(Nova.Local.StateDir, Nova.Local.FolderKey(install) + ".launcher-update");

    /// <summary>
    /// FileShare.None makes the lock exclusive, and a second opener gets a sharing violation that
    /// StageLauncherUpdate treats as "not staged".
    /// </summary>
    static FileStream LockCache(string cache) => new(
        Nova.Local.Under(cache, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

    static async Task<string?> VerifiedHelper(string install, string cache)
    {
        // The install folder is checked before the cache, and a copy is returned only if it
        // matches the pinned size and hash.
        foreach (var root in new[] { install, cache })
            if (await FileMatches(root, HelperName, PinnedHelper)) return Nova.Local.Under(root, HelperName);
        return null;
    }

    internal static async Task<bool> StageLauncherUpdate(HttpClient http, string install, CancellationToken token = default)
    {
        var cache = LauncherCache(install);
        Directory.CreateDirectory(cache);
        try
        {
            // The lock stays held for the whole staging run, so two launchers never download into
            // the same cache at once.
            using var _lease = LockCache(cache);
            var feed = await CheckLauncherUpdate(http, Assembly.GetExecutingAssembly().GetName().Version!, token);
            // When no newer version exists, any launcher staged earlier is deleted so an outdated
            // copy is not left behind.
            if (feed is null) { File.Delete(Nova.Local.Under(cache, StagedLauncher)); return false; }
            // Prefer an updater already installed locally, but never use an
            // arbitrary cached self-named file merely because it exists.
            if (await VerifiedHelper(install, cache) is null)
                await Nova.Patcher.DownloadVerified(http, PinnedHelper, cache, HelperName, token);
            // The feed's size, hash and URL become a patch entry, so the staged file passes the
            // same verification as any other download.
            var update = new Nova.PatchFile("L2Updater.exe", feed.Size, feed.Sha256, feed.Url);
            if (!await FileMatches(cache, StagedLauncher, update))
                await Nova.Patcher.DownloadVerified(http, update, cache, StagedLauncher, token);
            return true;
        }
        catch (IOException exception) when (Nova.GameInstance.IsSharingViolation(exception)) { return false; }
    }

    /// <summary>
    /// Hands over a launcher staged by StageLauncherUpdate: only while the feed still offers it and
    /// its bytes verify, no other copy of this launcher runs, and the pinned helper is present and
    /// verified. The staged file becomes the handoff file and the helper is started with the
    /// handoff file, this launcher's path and its process id; true means the caller must close.
    /// Anything missing, stale or unreachable gives false and the launcher opens as usual.
    /// </summary>
    internal static async Task<bool> TryActivateStagedLauncher(HttpClient http, string install, string root, CancellationToken token = default)
    {
        var cache = LauncherCache(install);
        if (!File.Exists(Nova.Local.Under(cache, StagedLauncher))) return false;
        try
        {
            using var _lease = LockCache(cache);
            var helper = await VerifiedHelper(install, cache);
            if (helper is null) return false;
            var feed = await CheckLauncherUpdate(http, Assembly.GetExecutingAssembly().GetName().Version!, token);
            if (feed is null || !await FileMatches(cache, StagedLauncher, new Nova.PatchFile("L2Updater.exe", feed.Size, feed.Sha256, feed.Url))) return false;
            string launcher = Environment.ProcessPath!;
            if (AnotherLauncherIsOpen(launcher, Environment.ProcessId)) return false;
            string handoff = Nova.Local.Under(cache, HandoffLauncher);
            File.Move(Nova.Local.Under(cache, StagedLauncher), handoff, true);
            var start = new ProcessStartInfo(helper) { UseShellExecute = false, WorkingDirectory = install };
            start.ArgumentList.Add(handoff); start.ArgumentList.Add(launcher); start.ArgumentList.Add(Environment.ProcessId.ToString());
            using var process = Process.Start(start) ?? throw new IOException("Could not start the launcher update helper.");
            return true;
        }
        catch (IOException exception) when (Nova.GameInstance.IsSharingViolation(exception)) { return false; }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or InvalidDataException or System.Text.Json.JsonException) { return false; }
    }

    /// <summary>
    /// Returns true when a process with the same image name, other than currentPid, runs from
    /// exactly this launcher path.
    /// </summary>
    static bool AnotherLauncherIsOpen(string launcher, int currentPid)
    {
        var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(launcher));
        try
        {
            foreach (var process in processes) if (process.Id != currentPid) try
            {
                // A process without a main module yields a null file name, which never equals the
                // path.
                if (string.Equals(process.MainModule?.FileName, launcher, StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch (InvalidOperationException) { /* Exited while enumerating. */ }
            catch (System.ComponentModel.Win32Exception) { /* Cannot prove a different instance, so fail closed. */ return true; }
            // Process objects are disposed in the finally block even when the loop returns early.
            return false;
        }
        finally { foreach (var process in processes) process.Dispose(); }
    }
}
