/*
 * Checks which release the publisher currently offers, fetches the manifest for that release and
 * compares the local files with it by size and SHA-256. The result tells the caller whether a
 * folder needs an install or an update. CheckGameInstall and CheckForGameUpdate use the same
 * sequence. PublishedGameRelease produces an offer, and ReadOfferedManifest accepts only a
 * manifest whose bytes hash to that offer. After the comparison, RequireCurrent reads version.json
 * again, so a release published during the check raises GameUpdateChangedException instead of
 * returning a stale answer. A receipt in the state directory records which release a folder holds,
 * and it is tied to the folder's creation time.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Nova;

public sealed partial class Patcher(HttpClient http, Deployment deployment)
{
    /// <summary>
    /// Install downloads land in this folder inside the target root. Each file is named by a digest
    /// of the folder key and the lower-cased manifest path.
    /// </summary>
    const string InstallCache = ".nova/install-cache";
    HttpClient client = http;
    Deployment deployment = deployment;
    /// <summary>
    /// This is the relative path of L2.bin beside the play executable. Its presence decides whether
    /// a receipt is read at all, and an install requires it in the manifest.
    /// </summary>
    string CorePath => Local.Relative(Path.Combine(Path.GetDirectoryName(deployment.PlayExecutable)!, "L2.bin"));

    /// <summary>
    /// Reports how much an install would download without downloading anything. Only planned files
    /// whose cached copy doesn't already match are counted. For example, three changed files of 10,
    /// 20 and 30 bytes, with the 20-byte one already cached, give an offer of 40 bytes in 2 files.
    /// </summary>
    public async Task<GameInstallOffer> CheckGameInstall(string root, string launcherDirectory,
        CancellationToken cancellationToken = default)
    {
        using var readLease = GameInstance.ShareFolder(root);
        var release = await PublishedGameRelease(cancellationToken);
        var everything = await ReadOfferedManifest(release, cancellationToken);
        var files = await PlanInstall(root, launcherDirectory, everything, cancellationToken);
        // The release is read again after the slow planning step. If a different release was
        // published meanwhile, this throws instead of returning counts for a manifest that is no
        // longer offered.
        await RequireCurrent(release, cancellationToken);
        var missing = files.Where(f => !f.Cached).ToArray();
        return new(release, missing.Sum(f => f.File.Size), missing.Length);
    }

    /// <summary>
    /// Installs the offered release: downloads what the plan lacks into the install cache, moves
    /// every planned file into place (the guard into the launcher folder), records the receipt and
    /// clears the install cache. A release published since the offer throws
    /// GameUpdateChangedException before any file is moved.
    /// </summary>
    public async Task InstallGame(string root, string launcherDirectory, GameInstallOffer offer,
        Action<string> progress, CancellationToken cancellationToken = default)
    {
        FileStream lease;
        try { lease = Local.Lease(root); }
        catch (IOException e) when (GameInstance.IsSharingViolation(e))
        { throw new IOException("Close the games in this folder to install the game.", e); }
        using (lease)
        {
            progress("Reading patch manifest…");
            var manifest = await ReadOfferedManifest(offer.Release, cancellationToken);
            var plan = await PlanInstall(root, launcherDirectory, manifest, cancellationToken);
            var missing = plan.Where(f => !f.Cached).ToArray();
            for (var index = 0; index < missing.Length; index++)
            {
                progress($"Downloading {index + 1}/{missing.Length} · {missing[index].File.Path}");
                await CacheInstallFile(missing[index], cancellationToken);
            }
            await RequireCurrent(offer.Release, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // Once files start moving the install finishes, so the folder never holds part of it.
            foreach (var file in plan)
            {
                progress("Installing " + file.File.Path);
                var destination = Local.Under(file.Root, file.File.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Move(Local.Under(file.Root, file.CachePath), destination, true);
            }
            SaveReceipt(root, offer.Release);
            foreach (var target in new[] { root, launcherDirectory })
                if (Directory.Exists(Local.Under(target, InstallCache))) Directory.Delete(Local.Under(target, InstallCache), true);
        }
    }

    /// <summary>
    /// Makes up to three attempts. After a transient failure it waits 1 s following the first
    /// attempt and 2 s following the second. A third failure, a cancellation or any non-transient
    /// error propagates to the caller.
    /// </summary>
    async Task CacheInstallFile(InstallFile file, CancellationToken token)
    {
        for (var attempt = 1; ; attempt++)
            try
            {
                await DownloadVerified(client, file.File, file.Root, file.CachePath, token);
                return;
            }
            catch (Exception e) when (attempt < 3 && !token.IsCancellationRequested
                && IsTransientDownload(e))
            {
                // The delay observes the token, so a cancellation during the back-off ends the
                // loop with an exception instead of another attempt.
                await Task.Delay(TimeSpan.FromSeconds(attempt), token);
            }
        // The temporary file was deleted when this attempt failed; start cleanly.
    }

    // Network drops surface inconsistently: HttpClient turns cancellation into
    // TaskCanceledException, and a reset while copying the body surfaces as an
    // IOException rather than HttpRequestException. On .NET Framework an
    // HttpRequestException carries no status code, so each one counts as transient.
    static bool IsTransientDownload(Exception e) =>
        e is TaskCanceledException or IOException or HttpRequestException;

    /// <summary>
    /// Lists every file an install must write. That is each managed game file under root that
    /// differs from the manifest, plus the guard executable when the copy in the launcher directory
    /// differs. Each entry records its cache path and whether the cached copy already matches.
    /// </summary>
    async Task<List<InstallFile>> PlanInstall(string root, string launcherDirectory, Manifest manifest,
        CancellationToken token)
    {
        if (!Directory.Exists(root) || !Directory.Exists(launcherDirectory))
            throw new DirectoryNotFoundException("The selected installation folder is missing.");
        // ToDictionary would throw on two paths that differ only by case. ValidateManifest has
        // already rejected such duplicates.
        var paths = manifest.Files.ToDictionary(f => Local.Relative(f.Path), StringComparer.OrdinalIgnoreCase);
        ValidateInstallDestination(root, launcherDirectory, paths.Keys, token);
        // The protected files, the core file and the guard must all be listed, each with a size
        // from 1 to 268,435,456 bytes. Otherwise the manifest is refused before any local file is
        // compared.
        foreach (var required in deployment.ProtectedFiles.Append(CorePath).Append("NovaAntiCheat.exe"))
            if (!paths.TryGetValue(Local.Relative(required), out var file) || file.Size is <= 0 or > 268_435_456)
                throw new InvalidDataException("Missing or invalid public game file: " + required);
        // seedPreferences is true here, so absent preference files are installed. firstOnly is
        // false, so every difference is collected.
        var files = (await DifferentGameFiles(root, manifest, false, true, null, token))
            .Select(f => (root, file: f)).ToList();
        // The guard is compared in the launcher directory rather than under root, because Ignored
        // excludes it from the managed game files.
        var guard = paths["NovaAntiCheat.exe"];
        if (!await MatchesFile(Local.Under(launcherDirectory, "NovaAntiCheat.exe"), guard, token))
            files.Add((launcherDirectory, guard));
        var plan = new List<InstallFile>();
        var folderKey = Local.FolderKey(root);
        foreach (var (target, file) in files)
        {
            token.ThrowIfCancellationRequested();
            // The digest includes the folder key, so two install folders never share a cache name
            // for the same manifest path. Lower-casing maps differently cased spellings of one
            // path to one entry.
            var digest = Local.Digest(folderKey + "/"
                + Local.Relative(file.Path).ToLowerInvariant());
            var relative = InstallCache + "/" + digest;
            plan.Add(new(target, file, relative,
                await MatchesFile(Local.Under(target, relative), file, token)));
        }
        return plan;
    }
    /// <summary>
    /// Accepts root only as a dedicated game folder. Every top-level item must be one of these: an
    /// allowed launcher file, the .nova folder when it holds the install cache or is empty, or a
    /// name that some manifest path starts with. A reparse point is refused even when its name
    /// would otherwise pass.
    /// </summary>
    static void ValidateInstallDestination(string root, string launcherDirectory,
        IEnumerable<string> manifestPaths, CancellationToken token)
    {
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        // A drive root has no parent, so installing straight into one is refused.
        if (Directory.GetParent(root) == null) throw new InvalidDataException("Choose a dedicated game folder.");
        Local.Under(root, InstallCache);
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "L2Updater.exe", "NovaAntiCheat.exe", "nova-deployment.json", "L2UpdaterSelfUpdateHelper.exe" };
        // When the launcher runs from root itself, its own executable is allowed whatever its file
        // name.
        if (root.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(launcherDirectory)),
            StringComparison.OrdinalIgnoreCase)) allowed.Add(Path.GetFileName(Environment.ProcessPath)!);
        // Takes the first segment of each manifest path. For example, "system/L2.bin" gives
        // "system", so existing top-level game folders are tolerated.
        var preserved = manifestPaths.Select(p => p.Split('/')[0]).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var hasCache = Directory.Exists(Local.Under(root, InstallCache));
        var hasOthers = false;
        foreach (var entry in new DirectoryInfo(root).EnumerateFileSystemInfos())
        {
            token.ThrowIfCancellationRequested();
            // Reparse points skip every exemption and reach the throw, so a link named like a game
            // folder is still refused.
            if (!entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                if (entry is FileInfo && allowed.Contains(entry.Name)) continue;
                if (entry is DirectoryInfo nova && entry.Name.Equals(".nova", StringComparison.OrdinalIgnoreCase)
                    && (hasCache || !nova.EnumerateFileSystemInfos().Any())) continue;
                if (preserved.Contains(entry.Name))
                {
                    hasOthers = true;
                    continue;
                }
            }
            throw new InvalidDataException("This folder contains an unrelated item ("
                + entry.Name + "). Choose a dedicated game folder.");
        }
        // Items named like game folders are not enough on their own. Without a cache, at least one
        // non-launcher manifest path must exist as a file, so a folder holding only an empty
        // "system" directory is rejected.
        if (hasOthers && !hasCache && !manifestPaths.Any(path => !allowed.Contains(path)
            && File.Exists(Local.Under(root, path))))
            throw new InvalidDataException("This folder contains no recognizable game files. Choose a dedicated game folder.");
    }
    /// <summary>
    /// Compares the size first, so a missing or wrong-length file returns false without being read.
    /// Only a file of equal size is hashed in full.
    /// </summary>
    static async Task<bool> MatchesFile(string path, PatchFile file, CancellationToken token)
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length != file.Size) return false;
        using var input = info.OpenRead();
        return file.Sha256.Equals(Local.Hex(await SHA256.HashDataAsync(input, token)),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null when the folder is current and the published offer otherwise. A receipt naming
    /// the published manifest, or one with a newer build, counts as current without reading any
    /// files. A difference the caller already knows about returns at once. A folder with a receipt
    /// gets the offer without a scan unless verifyInstalledFiles is set. A clean scan writes the
    /// receipt.
    /// </summary>
    public async Task<GameUpdateOffer?> CheckForGameUpdate(string root, CancellationToken cancellationToken = default,
        GameUpdateOffer? knownDifference = null, bool verifyInstalledFiles = false)
    {
        using var readLease = GameInstance.ShareFolder(root);
        var published = await PublishedGameRelease(cancellationToken);
        // Without the core file the receipt is ignored, so a folder whose game files were removed
        // is treated as unrecorded.
        var installed = File.Exists(Local.Under(root, CorePath)) ? ReadReceipt(root) : null;
        // For example, a published build 120 against a receipt build of 125 counts as older, so
        // nothing is offered and the receipt keeps 125. Equal manifest hashes with a different
        // record rewrite the receipt to the published one.
        if (IsOlder(published, installed) || installed?.ManifestSha256 == published.ManifestSha256)
        {
            // A supported downgrade stays separate from the advertised latest.
            if (installed != published && !IsOlder(published, installed))
                SaveReceipt(root, published);
            // Nothing will be applied, so leftover staged downloads are dropped.
            DiscardIdleGameCache(root);
            return null;
        }
        // The caller already knows this offer differs, so the manifest and files are not read
        // again.
        if (published == knownDifference) return published;
        var manifest = await ReadOfferedManifest(published, cancellationToken);
        // A receipt for another release already shows the folder differs, so the files are scanned
        // only on request.
        if (installed != null && !verifyInstalledFiles) return published;
        // Stops at the first mismatch, which is enough to decide. Absent preference files are left
        // out of the comparison because preferences are not seeded here.
        var differences = await DifferentGameFiles(root, manifest, true, false, null, cancellationToken);
        await RequireCurrent(published, cancellationToken);
        // A clean result below comes after RequireCurrent, so the receipt records the release that
        // is still published.
        if (differences.Count != 0) return published;
        SaveReceipt(root, published);
        DiscardIdleGameCache(root);
        return null;
    }

    /// <summary>
    /// Probes the folder lease before staging, so a running game is reported before any download
    /// starts. If the commit later finds the folder in use, it returns null, which becomes the same
    /// error message.
    /// </summary>
    public async Task<int> ApplyGameUpdate(string root, GameUpdateOffer offer,
        Action<string> progress, CancellationToken cancellationToken = default)
    {
        // The lease is released immediately; only whether it can be taken matters here.
        try { using var _ = Local.Lease(root); }
        catch (IOException e) when (GameInstance.IsSharingViolation(e))
        { throw new IOException("Close the games in this folder to install the update.", e); }
        var staged = await StageGameUpdate(root, offer, progress, cancellationToken);
        return await CommitStagedGame(staged, cancellationToken)
            ?? throw new IOException("Close the games in this folder to install the update.");
    }

    /// <summary>
    /// Reads version.json from next to the manifest URL. It is accepted only if the build is
    /// positive, it names this deployment's own manifest URL, and the hash is 64 hex digits. The
    /// offer stores the build as an invariant decimal string and the hash in lower case.
    /// </summary>
    async Task<GameUpdateOffer> PublishedGameRelease(CancellationToken token)
    {
        var latest = await client.GetFromJsonAsync<PublishedVersion>(new Uri(deployment.ManifestUrl, "version.json"),
            Deployment.Json, token);
        if (latest == null || latest.Build <= 0 || latest.ManifestUrl != deployment.ManifestUrl
            || latest.ManifestSha256 is not { Length: 64 } h || !h.All(Uri.IsHexDigit))
            throw new InvalidDataException("Invalid published game version.");
        return new(latest.Build.ToString(CultureInfo.InvariantCulture), latest.ManifestSha256.ToLowerInvariant());
    }

    async Task RequireCurrent(GameUpdateOffer offer, CancellationToken token)
    {
        if (await PublishedGameRelease(token) != offer) throw new GameUpdateChangedException();
    }

    /// <summary>
    /// Hashes the downloaded bytes before parsing them. A manifest replaced after the version was
    /// read is therefore reported as a changed update instead of being used under the old offer.
    /// </summary>
    async Task<Manifest> ReadOfferedManifest(GameUpdateOffer offer, CancellationToken token)
    {
        var payload = await client.GetByteArrayAsync(deployment.ManifestUrl, token);
        if (Local.Hex(SHA256.HashData(payload)) != offer.ManifestSha256)
            throw new GameUpdateChangedException();
        var manifest = ValidateManifest(JsonSerializer.Deserialize<Manifest>(payload, Deployment.Json));
        var source = new Uri(deployment.ManifestUrl, ".");
        // Every file URL must lie under the manifest's own directory. ValidateManifest only
        // compared the scheme, host and port.
        if (manifest.Files.Any(f => !source.IsBaseOf(f.Url)))
            throw new InvalidDataException("Invalid game update source.");
        return manifest;
    }

    /// <summary>
    /// Returns the managed files whose destination doesn't match by size and hash. A file locked by
    /// a running game counts as different.
    /// </summary>
    async Task<List<PatchFile>> DifferentGameFiles(string root, Manifest manifest,
        bool firstOnly, bool seedPreferences, Action<string>? progress, CancellationToken token)
    {
        var changes = new List<PatchFile>();
        foreach (var (file, destination) in ManagedGameFiles(root, manifest, seedPreferences, token))
        {
            progress?.Invoke("Checking " + file.Path);
            if (!await MatchesDuringPlay(destination, file, token))
            {
                changes.Add(file);
                if (firstOnly) break;
            }
        }
        return changes;
    }

    /// <summary>
    /// Lazily yields each manifest file with its destination under root, skipping ignored paths and
    /// private ini files directly in the play executable's folder. Option.ini and WindowsInfo.ini
    /// there are yielded only when seeding and the file is absent, so existing user settings are
    /// never overwritten.
    /// </summary>
    IEnumerable<(PatchFile file, string destination)> ManagedGameFiles(
        string root, Manifest manifest, bool seedPreferences, CancellationToken token)
    {
        // Only files whose directory equals this folder are filtered. Files in its subfolders are
        // always yielded unless ignored.
        var system = Path.GetDirectoryName(deployment.PlayExecutable);
        foreach (var file in manifest.Files)
        {
            token.ThrowIfCancellationRequested();
            var relative = Local.Relative(file.Path);
            if (Ignored(relative)) continue;
            var destination = Local.Under(root, relative);
            var destinationFile = new FileInfo(destination);
            if (string.Equals(Path.GetDirectoryName(relative), system,
                    StringComparison.OrdinalIgnoreCase))
            {
                var name = Path.GetFileName(relative);
                if (IsPrivateGameFile(name)
                    || (name.Equals("Option.ini", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("WindowsInfo.ini", StringComparison.OrdinalIgnoreCase))
                        && (!seedPreferences || destinationFile.Exists)) continue;
            }
            yield return (file, destination);
        }
    }

    /// <summary>
    /// Treats three kinds of file as private: the easy-login ini, NovaLaunch with a number of at
    /// least 1, and NovaSlot with a number of at least 3. For example, NovaSlot2.ini and
    /// NovaLaunch0.ini stay managed. NumberStyles.None also rejects a sign or spaces, as in
    /// NovaSlot+3.ini.
    /// </summary>
    static bool IsPrivateGameFile(string name)
    {
        if (name.Equals("dravelor_easylogin.ini", StringComparison.OrdinalIgnoreCase)) return true;
        if (!Path.GetExtension(name).Equals(".ini", StringComparison.OrdinalIgnoreCase)) return false;
        var stem = Path.GetFileNameWithoutExtension(name);
        bool IsNumbered(string prefix, int minimum) => stem.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            && int.TryParse(stem.AsSpan(prefix.Length), NumberStyles.None,
                CultureInfo.InvariantCulture, out var value) && value >= minimum;
        return IsNumbered("NovaLaunch", 1) || IsNumbered("NovaSlot", 3);
    }

    /// <summary>
    /// True only when a receipt exists and the current build is strictly lower. Builds are compared
    /// as integers, so "99" is lower than "100" even though a string comparison would put it
    /// higher.
    /// </summary>
    static bool IsOlder(GameUpdateOffer current, GameUpdateOffer? installed) => installed != null
        && long.Parse(current.Build, CultureInfo.InvariantCulture)
            < long.Parse(installed.Build, CultureInfo.InvariantCulture);

    /// <summary>
    /// Build is accepted either as a JSON number or as a numeric string.
    /// </summary>
    sealed record PublishedVersion(
        [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)] long Build,
        Uri ManifestUrl, string ManifestSha256);
    sealed record FolderReceipt(GameUpdateOffer Release, long CreatedUtcTicks);
    sealed record InstallFile(string Root, PatchFile File, string CachePath, bool Cached);
    // The ticks pair the receipt with this install: creation time survives
    // ordinary content edits, so only a new folder (a reinstall) reads stale.
    static string ReceiptPath(string root) => Local.Under(Local.StateDir, Local.FolderKey(root) + ".game-release.json");
    /// <summary>
    /// Returns the recorded release only when its hash is 64 hex digits, its build is a positive
    /// integer, and its ticks equal the folder's current creation time. A missing, unreadable or
    /// malformed receipt gives null.
    /// </summary>
    static GameUpdateOffer? ReadReceipt(string root)
    {
        try
        {
            using var stream = File.OpenRead(ReceiptPath(root));
            var receipt = JsonSerializer.Deserialize<FolderReceipt>(stream, Deployment.Json);
            var value = receipt?.Release;
            if (value?.ManifestSha256?.Length == 64 && value.ManifestSha256.All(Uri.IsHexDigit)
                && long.TryParse(value.Build, NumberStyles.None, CultureInfo.InvariantCulture, out var build) && build > 0
                && receipt!.CreatedUtcTicks == Directory.GetCreationTimeUtc(root).Ticks) return value;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
        return null; // Later checks repair or offer the latest installation.
    }
    /// <summary>
    /// A failed write is swallowed and leaves the folder without a receipt. The next update check
    /// then scans the files again.
    /// </summary>
    static void SaveReceipt(string root, GameUpdateOffer release)
    {
        try
        {
            Local.Save(ReceiptPath(root), new FolderReceipt(
                release, Directory.GetCreationTimeUtc(root).Ticks));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Holds read handles on verified cache files, keyed by manifest path, from verification until
    /// replacement. Dispose closes every handle and empties the map, so a second call does nothing.
    /// </summary>
    sealed class VerifiedTransfers : IDisposable
    {
        internal readonly Dictionary<string, FileStream> Files
            = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The stream is registered before hashing, so Dispose still closes it when verification
        /// throws.
        /// </summary>
        internal async Task Open(string path, PatchFile file, CancellationToken token)
        {
            var stream = File.OpenRead(path);
            Files.Add(file.Path, stream);
            if (stream.Length != file.Size || !file.Sha256.Equals(
                Local.Hex(await SHA256.HashDataAsync(stream, token)),
                StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The staged update needs to be downloaded again: "
                    + file.Path);
        }

        public void Dispose()
        {
            foreach (var file in Files.Values) file.Dispose();
            Files.Clear();
        }
    }

    /// <summary>
    /// Fetches and validates the manifest without checking it against a published hash. Repair uses
    /// this.
    /// </summary>
    public async Task<Manifest> Manifest()
    {
        var m = await client.GetFromJsonAsync<Manifest>(deployment.ManifestUrl, Deployment.Json);
        return ValidateManifest(m);
    }

    /// <summary>
    /// Rejects an empty manifest and any entry that has one of these problems: no path, a path
    /// repeated after normalisation (ignoring case), a negative size, a hash that isn't 64 hex
    /// digits, or a URL that is relative, carries user info, or has a scheme, host or port other
    /// than the manifest's.
    /// </summary>
    Manifest ValidateManifest(Manifest? m)
    {
        if (m?.Files is not { Length: > 0 }) throw new InvalidDataException("Patch server returned an empty manifest.");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in m.Files)
            if (f == null || string.IsNullOrEmpty(f.Path) || !paths.Add(Local.Relative(f.Path)) || f.Size < 0 || f.Sha256?.Length != 64 || !f.Sha256.All(Uri.IsHexDigit)
                || f.Url is not { IsAbsoluteUri: true } || f.Url.UserInfo != ""
                || f.Url.GetLeftPart(UriPartial.Authority) != deployment.ManifestUrl.GetLeftPart(UriPartial.Authority))
                throw new InvalidDataException("Invalid patch manifest entry.");
        return m;
    }

    /// <summary>
    /// An ignore entry ending in '/' matches as a prefix, so "logs/" covers "logs/a.txt". Other
    /// entries must equal the whole path. Launcher, guard and session files are skipped by file
    /// name in any folder.
    /// </summary>
    bool Ignored(string p) => deployment.IgnorePaths
        .Any(x => x.EndsWith('/') ? p.StartsWith(x, StringComparison.OrdinalIgnoreCase) : p.Equals(x, StringComparison.OrdinalIgnoreCase))
        || new[] { "L2Updater.exe", "updater.exe", "DraveLorLauncher.exe", "NovaAntiCheat.exe", "nova-deployment.json", "nova_session.dat" }
            .Contains(Path.GetFileName(p), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Checks every managed file, seeding absent preference files. Each file that is missing or
    /// differs in size or hash is downloaded again in place. Returns the number of files replaced.
    /// </summary>
    public async Task<int> Repair(string root, Action<string> progress)
    {
        using var lease = Local.Lease(root);
        var manifest = await Manifest();
        int modified = 0; int index = 0;
        var managed = ManagedGameFiles(root, manifest, true, CancellationToken.None).ToList();
        foreach (var (file, destination) in managed)
        {
            var relative = Local.Relative(file.Path);
            progress($"Checking {++index}/{managed.Count} · {relative}");
            if (!File.Exists(destination) || new FileInfo(destination).Length != file.Size
                || !string.Equals(await Local.FileHash(destination), file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                progress("Repairing " + relative);
                await DownloadVerified(client, file, root, relative);
                modified++;
            }
        }
        return modified;
    }
    /// <summary>
    /// Throws GameFilesNeedRepairException when the lobby map listed in the manifest is missing or
    /// empty. It also throws when the receipt names this exact manifest yet the map's size or hash
    /// differs. Without a matching receipt the map's content isn't checked, because the folder may
    /// hold another release.
    /// </summary>
    internal async Task<Manifest> ReadStartupManifest(string root)
    {
        var payload = await client.GetByteArrayAsync(deployment.ManifestUrl);
        var manifest = ValidateManifest(JsonSerializer.Deserialize<Manifest>(payload, Deployment.Json));
        var lobby = Local.Relative(Path.Combine(Path.GetDirectoryName(deployment.PlayExecutable)!, "data/maps/Lobby01.unr"));
        var expected = manifest.Files.FirstOrDefault(f => Local.Relative(f.Path)
            .Equals(lobby, StringComparison.OrdinalIgnoreCase));
        if (expected == null) return manifest;
        using var readLease = GameInstance.ShareFolder(root);
        var path = Local.Under(root, lobby);
        var info = new FileInfo(path);
        if (!info.Exists || info.Length == 0) throw new GameFilesNeedRepairException([lobby]);
        var offerHash = Local.Hex(SHA256.HashData(payload));
        if (ReadReceipt(root)?.ManifestSha256 == offerHash && (info.Length != expected.Size
            || !expected.Sha256.Equals(await Local.FileHash(path), StringComparison.OrdinalIgnoreCase)))
            throw new GameFilesNeedRepairException([lobby]);
        return manifest;
    }
    /// <summary>
    /// Streams the download into a uniquely named .partial file beside the destination while
    /// hashing it. The file is moved over the destination only after size and hash both match. The
    /// finally block removes the temp file on every path, and after a successful move there is
    /// nothing left to remove.
    /// </summary>
    internal static async Task DownloadVerified(HttpClient http, PatchFile file, string root, string relative,
        CancellationToken cancellationToken = default)
    {
        var destination = Local.Under(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        var temp = destination + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The whole transfer has a ten-minute limit on top of the caller's token.
            deadline.CancelAfter(TimeSpan.FromMinutes(10));
            using var res = await http.GetAsync(file.Url, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            res.EnsureSuccessStatusCode();
            using var body = await res.Content.ReadAsStreamAsync(deadline.Token);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long total = 0; var buffer = new byte[81920];
            // CreateNew throws instead of writing into a file that already has this name.
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                for (int read; (read = await body.ReadAsync(buffer, deadline.Token)) > 0;)
                {
                    total = checked(total + read);
                    // Aborts as soon as the body passes the expected size, so an oversized
                    // response is never written in full. For example, a 1,000-byte entry aborts
                    // once 1,001 bytes have arrived.
                    if (total > file.Size) throw new InvalidDataException("Patch exceeded expected size.");
                    hash.AppendData(buffer, 0, read); await output.WriteAsync(buffer.AsMemory(0, read), deadline.Token);
                }
            if (total != file.Size || !Local.Hex(hash.GetHashAndReset()).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Patch verification failed for " + relative);
            // A caller cancellation that arrived after the last read still leaves the destination
            // untouched.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temp, destination, true);
        }
        finally { File.Delete(temp); }
    }
}
