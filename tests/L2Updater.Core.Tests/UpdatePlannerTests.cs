/*
 * Checks UpdatePlanner.Plan against a real temp folder: which entries must be downloaded, which
 * listed deletions exist, and how many files are up to date or kept as user files. It also checks
 * how the HashCache is trusted, filled on a miss, or bypassed by a full check. Entries are built
 * from strings, so their size and SHA-256 match what TempFolder writes, and every list carries the
 * same three deletion names.
 */
using L2Updater.Core;

namespace L2Updater.Core.Tests;

public class UpdatePlannerTests : IDisposable {
    private readonly TempFolder _game = new();

    public void Dispose() => _game.Dispose();

    /// <summary>
    /// Size is the string length, which equals the UTF-8 byte count only for ASCII text, as in all
    /// these tests.
    /// </summary>
    private static FileEntry Entry(string path, string content, bool user = false) =>
        new(path, content.Length, Sha(content), user);

    private static string Sha(string content) {
        using var sha = System.Security.Cryptography.SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(content))).ToLowerInvariant();
    }

    /// <summary>
    /// Of the deletion names, only old.dat and olddir are ever created; gone.dat never exists, and
    /// the first test shows it is left out of the plan.
    /// </summary>
    private static FileList List(params FileEntry[] files) => new(1, "0011223344556677", "main", "1", files, ["old.dat", "gone.dat", "olddir"]);

    [Fact]
    public void Plans_each_kind_of_file() {
        _game.Write("same.dat", "same");
        _game.Write("resized.dat", "longer text");
        _game.Write("changed.dat", "abcd");
        _game.Write("user.ini", "mine");
        _game.Write("old.dat", "x");
        Directory.CreateDirectory(System.IO.Path.Combine(_game.Path, "olddir"));
        FileList list = List(Entry("same.dat", "same"), Entry("resized.dat", "short"), Entry("changed.dat", "wxyz"),
            Entry("user.ini", "default", user: true), Entry("missing/new.dat", "new"), Entry("user2.ini", "default", user: true));

        UpdatePlan plan = UpdatePlanner.Plan(list, _game.Path, new HashCache(), fullCheck: false);

        // same.dat matches; resized.dat differs in size and changed.dat has the same size with
        // other bytes, so both download; user.ini exists and is kept, while the missing user2.ini
        // is downloaded. The order follows the list.
        Assert.Equal(["resized.dat", "changed.dat", "missing/new.dat", "user2.ini"], plan.Download.Select(e => e.Path));
        Assert.Equal(["old.dat", "olddir"], plan.Delete);
        Assert.Equal(1, plan.UpToDate);
        Assert.Equal(1, plan.UserKept);
    }

    [Fact]
    public void Trusts_the_cache_unless_full_check() {
        string file = _game.Write("a.dat", "abcd");
        var info = new FileInfo(file);
        var cache = new HashCache();
        // The cache says the file is already what the list wants, though its bytes differ.
        cache.Set("a.dat", info.Length, info.LastWriteTimeUtc, Sha("wxyz"));
        FileList list = List(Entry("a.dat", "wxyz"));
        var scans = new Recorder<ScanProgress>();

        // Without a full check, the cache entry for this size and write time is believed, so
        // nothing is downloaded.
        Assert.Empty(UpdatePlanner.Plan(list, _game.Path, cache, fullCheck: false).Download);
        UpdatePlan full = UpdatePlanner.Plan(list, _game.Path, cache, fullCheck: true, scans);

        Assert.Single(full.Download);
        // A single report for one file of 4 bytes, scanned in full.
        Assert.Equal([new ScanProgress(1, 1, 4, 4)], scans.Items);
        // The full check replaces the wrong cached digest with the file's real one.
        Assert.Equal(Sha("abcd"), cache.Get("a.dat", info.Length, info.LastWriteTimeUtc));
    }

    [Fact]
    public void Hashes_a_cache_miss_and_records_it() {
        string file = _game.Write("a.dat", "abcd");
        var cache = new HashCache();

        UpdatePlan plan = UpdatePlanner.Plan(List(Entry("a.dat", "abcd")), _game.Path, cache, fullCheck: false);

        Assert.Equal(1, plan.UpToDate);
        Assert.Equal(Sha("abcd"), cache.Get("a.dat", 4, File.GetLastWriteTimeUtc(file)));
    }

    [Fact]
    public void Refuses_a_deletion_outside_the_folder() {
        var list = new FileList(1, "0011223344556677", "main", "1", [], ["../outside.dat"]);
        // The deletion path is checked even though no such file exists.
        Assert.Throws<UnsafePathException>(() => UpdatePlanner.Plan(list, _game.Path, new HashCache(), false));
    }
}
