/*
 * Tests HashCache, whose entries are looked up by relative path, file size and last write time: a
 * save and load round trip, misses when any of these differs, and an empty cache from a missing or
 * unreadable file.
 */
using L2Updater.Core;

namespace L2Updater.Core.Tests;

public class HashCacheTests {
    private static readonly DateTime Written = new(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc);

    [Fact]
    public void Saves_and_loads_entries() {
        using var temp = new TempFolder();
        string file = System.IO.Path.Combine(temp.Path, ".l2updater", "hashes.json");
        var cache = new HashCache();
        cache.Set("system/l2.exe", 3, Written, "abc");
        cache.Save(file);

        HashCache loaded = HashCache.Load(file);

        // The hit with an upper-case path and the same instant in local time shows paths compare
        // case-insensitively and times by instant; no .tmp file may remain after saving.
        Assert.Equal("abc", loaded.Get("SYSTEM/L2.EXE", 3, Written.ToLocalTime()));
        Assert.False(File.Exists(file + ".tmp"));
    }

    [Fact]
    public void A_stale_entry_misses() {
        var cache = new HashCache();
        cache.Set("a", 3, Written, "abc");

        // A size of 4, a time one second later, and another path each miss.
        Assert.Null(cache.Get("a", 4, Written));
        Assert.Null(cache.Get("a", 3, Written.AddSeconds(1)));
        Assert.Null(cache.Get("b", 3, Written));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{broken")]
    [InlineData("{\"entries\":[{\"path\":\"a\",\"size\":\"3\",\"ticks\":1,\"sha256\":\"x\"}]}")]
    public void A_missing_or_broken_file_is_an_empty_cache(string? content) {
        using var temp = new TempFolder();
        string file = content is null ? System.IO.Path.Combine(temp.Path, "none.json") : temp.Write("hashes.json", content);

        Assert.Null(HashCache.Load(file).Get("a", 3, new DateTime(1, DateTimeKind.Utc)));
    }
}
