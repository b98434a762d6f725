/*
 * Stages a game update into a download cache and later commits it while no game holds the folder.
 * Staging runs under a per-folder stage lock. It records which managed files already match, with
 * their write times, and which need a transfer, then downloads those and rechecks the published
 * release. Committing verifies every cached file again and takes the folder lease. It then
 * confirms untouched files still carry their recorded write time and swaps the changed files in
 * with backups, rolling back on failure. Finally it saves the receipt and clears the cache.
 */
namespace Nova;

using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using static Deployment;
using static Local;

public sealed partial class Patcher
{
    /// <summary>
    /// Entries are named by a digest of build, manifest hash and path, so downloads for different
    /// builds never collide.
    /// </summary>
    const string GameCache = ".nova/update-cache";

    // Serializes concurrent installers on the same folder.
    static FileStream OpenStageLock(string root)
    {
        // The lock file lives in the state directory. FileShare.None makes a second opener throw
        // rather than wait.
        Directory.CreateDirectory(Local.StateDir);
        return new(Local.Under(Local.StateDir, Local.FolderKey(root) + ".game-stage.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    internal Task<StagedGameUpdate> StageGameUpdate(string root, GameUpdateOffer offer,
        CancellationToken cancellationToken = default) =>
        StageGameUpdate(root, offer, null, cancellationToken);

    async Task<StagedGameUpdate> StageGameUpdate(string root, GameUpdateOffer offer,
        Action<string>? progress, CancellationToken token)
    {
        // The path is made absolute so the staged record names the same folder when it is
        // committed later.
        root = Path.GetFullPath(root);
        using var cacheLock = OpenStageLock(root);
        await RequireCurrent(offer, token);
        var manifest = await ReadOfferedManifest(offer, token);
        var staged = new StagedGameUpdate(root, offer, manifest);
        var transfers = new List<InstallFile>();
        using (GameInstance.ShareFolder(root))
        {
            // A receipt newer than the offer means the folder has moved on, so staging an older
            // build is refused.
            if (IsOlder(offer, ReadReceipt(root))) throw new GameUpdateChangedException();
            foreach (var (file, destination) in ManagedGameFiles(root, manifest, true, token))
            {
                progress?.Invoke("Checking " + file.Path);
                token.ThrowIfCancellationRequested();
                // The write time is captured before the comparison. A file written during the
                // comparison therefore shows a different time at commit and is hashed again.
                var modified = File.GetLastWriteTimeUtc(destination).Ticks;
                if (await MatchesDuringPlay(destination, file, token))
                    staged.Unchanged.Add(file.Path, modified);
                else
                {
                    var digest = Local.Digest(offer.Build + "/" + offer.ManifestSha256
                        + "/" + Local.Relative(file.Path).ToLowerInvariant());
                    staged.Transfers.Add(file.Path, digest);
                    transfers.Add(new(root, file, GameCache + "/" + digest, false));
                }
            }
        }
        // Other builds' downloads are useless after switching targets, and an
        // interrupted stage reuses the verified transfers under their digest.
        CleanGameCache(root, staged.Transfers.Values.ToHashSet(StringComparer.Ordinal));
        try
        {
            var index = 0;
            foreach (var transfer in transfers)
            {
                index++;
                // A cached file that already matches, for example from an interrupted earlier
                // stage, is not downloaded again.
                if (!await MatchesFile(Local.Under(root, transfer.CachePath), transfer.File, token))
                {
                    progress?.Invoke($"Downloading {index}/{transfers.Count} · {transfer.File.Path}");
                    await CacheInstallFile(transfer, token);
                }
            }
            await RequireCurrent(offer, token);
            return staged;
        }
        // Only a failed download can mean the build changed mid-stage.
        catch (Exception e) when (e is HttpRequestException or InvalidDataException)
        {
            await RequireCurrent(offer, token);
            throw;
        }
    }

    /// <summary>
    /// A file held open by the running game can't be read, so it counts as differing and is staged
    /// for replacement.
    /// </summary>
    static async Task<bool> MatchesDuringPlay(string path, PatchFile file, CancellationToken token)
    {
        try
        {
            return await MatchesFile(path, file, token);
        }
        catch (IOException e) when (GameInstance.IsSharingViolation(e))
        {
            return false;
        }
    }

    internal async Task<bool> TryApplyStagedGameUpdate(StagedGameUpdate staged,
        CancellationToken cancellationToken = default) =>
        await CommitStagedGame(staged, cancellationToken) != null;

    // Returns null when a running client owns the folder; the caller decides
    // whether to retry (a game restart) or refuse (a game in progress).
    async Task<int?> CommitStagedGame(StagedGameUpdate staged, CancellationToken token)
    {
        string root = staged.Root;
        // This cheap first probe returns null while a game holds the folder, before any hashing.
        try { using var _ = Local.Lease(root); }
        catch (IOException e) when (GameInstance.IsSharingViolation(e)) { return null; }
        using var cacheLock = OpenStageLock(root);
        var installed = ReadReceipt(root);
        // FolderCreated pins the commit to the folder that was staged, so a folder recreated at
        // the same path is refused.
        if (IsOlder(staged.Release, installed)
            || Directory.GetCreationTimeUtc(root).Ticks != staged.FolderCreated)
            throw new GameUpdateChangedException();
        var verified = new VerifiedTransfers();
        try
        {
            // When the receipt already names this release, a missing cache file is tolerated.
            // Otherwise every transfer must reopen and pass verification.
            foreach (var file in staged.Manifest.Files)
                if (staged.Transfers.TryGetValue(file.Path, out var digest))
                {
                    var cached = Local.Under(root, GameCache + "/" + digest);
                    // Only a completed update clears transfers for its selected
                    // version. A differently selected install may later need them.
                    if (installed != staged.Release || File.Exists(cached))
                        await verified.Open(cached, file, token);
                }
            // Verification can take a long time, so the release is checked again before the folder
            // is locked.
            await RequireCurrent(staged.Release, token);
            FileStream lease;
            try { lease = Local.Lease(root); }
            catch (IOException e) when (GameInstance.IsSharingViolation(e)) { return null; }
            using (lease)
            {
                // The same receipt and folder checks run again now that the lease is held.
                if (IsOlder(staged.Release, ReadReceipt(root))
                    || Directory.GetCreationTimeUtc(root).Ticks != staged.FolderCreated)
                    throw new GameUpdateChangedException();
                var changes = new List<(FileStream source, string destination)>();
                foreach (var (file, destination) in ManagedGameFiles(root, staged.Manifest, true, token))
                {
                    var info = new FileInfo(destination);
                    // An unchanged file whose size and write time still match the stage is trusted
                    // without hashing. For example, a file edited after staging shows new ticks
                    // and is hashed again below.
                    if (staged.Unchanged.TryGetValue(file.Path, out var unchanged) && info.Exists
                        && info.Length == file.Size && info.LastWriteTimeUtc.Ticks == unchanged) continue;
                    if (!verified.Files.TryGetValue(file.Path, out var source))
                    {
                        // A file with no download must already match the manifest; otherwise the
                        // stage is out of date.
                        if (!await MatchesFile(destination, file, token))
                            throw new IOException("Game files changed since download. Check the update again.");
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    changes.Add((source, destination));
                }
                token.ThrowIfCancellationRequested();
                // A cancellation cannot land inside the file loop: it would reveal a
                // verified-but-partial patch. Once replacement starts, finish first.
                if (changes.Count > 0)
                {
                    // The receipt is removed before replacement begins. An interruption then
                    // leaves no receipt, and the next check scans the files.
                    File.Delete(ReceiptPath(root));
                    ReplaceGameFiles(changes);
                }
                SaveReceipt(root, staged.Release);
                // Handles are closed first so the cache files can be deleted.
                verified.Dispose();
                CleanGameCache(root, []);
                return changes.Count;
            }
        }
        finally { verified.Dispose(); }
    }

    /// <summary>
    /// Moves each cached file into place, keeping a backup of any file it overwrites. On failure,
    /// the completed steps are undone newest first: backups are restored, newly added files go back
    /// to the cache, and the error is rethrown.
    /// </summary>
    static void ReplaceGameFiles(List<(FileStream source, string destination)> changes)
    {
        var done = new Stack<(string source, string destination, string? backup)>();
        try
        {
            foreach (var (source, destination) in changes)
            {
                var cacheSource = source.Name;
                // The handle held since verification is closed just before the file is moved,
                // because File.Replace and File.Move need it released.
                source.Dispose();
                string? backup = null;
                if (File.Exists(destination))
                {
                    backup = cacheSource + "." + Guid.NewGuid().ToString("N") + ".backup";
                    File.Replace(cacheSource, destination, backup);
                }
                else File.Move(cacheSource, destination);
                done.Push((cacheSource, destination, backup));
            }
        }
        catch
        {
            while (done.TryPop(out var made))
                if (made.backup == null) File.Move(made.destination, made.source);
                else File.Replace(made.backup, made.destination, made.source);
            throw;
        }
    }

    /// <summary>
    /// Clears the update cache only when no stage holds the lock. A held lock or a file in use
    /// throws an IOException that is swallowed, and the cache is left for a later call.
    /// </summary>
    static void DiscardIdleGameCache(string root)
    {
        if (!Directory.Exists(Local.Under(root, GameCache)))
            return;
        try
        {
            using var cacheLock = OpenStageLock(root);
            CleanGameCache(root, []);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Deletes every update-cache entry whose name is not in keep, including leftover .partial
    /// and .backup files; an empty keep clears the cache.
    /// </summary>
    static void CleanGameCache(string root, ICollection<string> keep)
    {
        var cache = Local.Under(root, GameCache);
        if (!Directory.Exists(cache)) return;
        foreach (var entry in Directory.EnumerateFiles(cache))
            if (!keep.Contains(Path.GetFileName(entry))) File.Delete(entry);
    }
}
