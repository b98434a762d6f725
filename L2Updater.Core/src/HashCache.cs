using System.Text;
using System.Text.Json;

namespace L2Updater.Core;

/// <summary>
/// Persistent SHA-256 cache, keyed by relative path + file size + last-write time (UTC ticks). Files
/// rewritten by the launcher or the game naturally miss the cache and get re-hashed; a file changed
/// without changing its size or write time would reuse the cached hash, which is an accepted trade-off.
/// </summary>
public sealed class HashCache {
    /// <summary>
    /// Keys ignore case, so paths that differ only in case share one entry.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Loads the cache; a missing or corrupt file yields an empty cache (full re-hash).</summary>
    /// <param name="cacheFile">Cache file path.</param>
    /// <returns>Loaded cache.</returns>
    public static HashCache Load(string cacheFile) {
        var cache = new HashCache();
        try {
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllBytes(cacheFile));
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("entries", out JsonElement entries)
                || entries.ValueKind != JsonValueKind.Array) {
                return cache;
            }

            foreach (JsonElement item in entries.EnumerateArray()) {
                if (item.ValueKind != JsonValueKind.Object
                    || !item.TryGetProperty("path", out JsonElement pathElement) || pathElement.ValueKind != JsonValueKind.String
                    || !item.TryGetProperty("size", out JsonElement sizeElement) || !sizeElement.TryGetInt64(out long size)
                    || !item.TryGetProperty("ticks", out JsonElement ticksElement) || !ticksElement.TryGetInt64(out long ticks)
                    || !item.TryGetProperty("sha256", out JsonElement hashElement) || hashElement.ValueKind != JsonValueKind.String) {
                    continue;
                }

                // If the file repeats a path, the last item wins; malformed items are skipped
                // without failing the load.
                cache._entries[pathElement.GetString()!] = new Entry(size, ticks, hashElement.GetString()!);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or ArgumentException or NotSupportedException or InvalidOperationException) {
            // An exception partway through the array discards the entries read so far instead of
            // keeping a partial cache.
            cache._entries.Clear(); // corrupt or unreadable cache: full re-hash
        }

        return cache;
    }

    private sealed record Entry(long Size, long Ticks, string Sha256);

    /// <summary>
    /// Writes the cache atomically (temp file + rename). The cache is a performance optimization only,
    /// so callers may swallow write failures.
    /// </summary>
    /// <param name="cacheFile">Cache file path.</param>
    public void Save(string cacheFile) {
        string directory = Path.GetDirectoryName(Path.GetFullPath(cacheFile))!;
        if (!string.IsNullOrEmpty(directory)) {
            Directory.CreateDirectory(directory);
        }

        // Writing to a temp file and then moving it means a crash mid-write leaves the previous
        // cache file intact.
        string tempFile = cacheFile + ".tmp";
        using (FileStream stream = File.Create(tempFile))
        using (var writer = new Utf8JsonWriter(stream)) {
            writer.WriteStartObject();
            writer.WriteStartArray("entries");
            foreach ((string path, Entry entry) in _entries) {
                writer.WriteStartObject();
                writer.WriteString("path", path);
                writer.WriteNumber("size", entry.Size);
                writer.WriteNumber("ticks", entry.Ticks);
                writer.WriteString("sha256", entry.Sha256);
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        File.Move(tempFile, cacheFile, overwrite: true);
    }

    /// <summary>Returns the cached hash when path+size+write-time all match; otherwise null.</summary>
    /// <param name="relativePath">Relative path from the manifest.</param>
    /// <param name="size">File length in bytes.</param>
    /// <param name="lastWriteUtc">Last write time as UTC.</param>
    /// <returns>Lowercase hex hash on hit; null on miss.</returns>
    public string? Get(string relativePath, long size, DateTime lastWriteUtc) {
        if (_entries.TryGetValue(relativePath, out Entry? entry)
            && entry.Size == size
            && entry.Ticks == UtcTicks(lastWriteUtc)) {
            return entry.Sha256;
        }

        return null;
    }

    /// <summary>Records a freshly computed hash.</summary>
    /// <param name="relativePath">Relative path from the manifest.</param>
    /// <param name="size">File length in bytes.</param>
    /// <param name="lastWriteUtc">Last write time as UTC.</param>
    /// <param name="sha256">Lowercase hex hash.</param>
    public void Set(string relativePath, long size, DateTime lastWriteUtc, string sha256) {
        _entries[relativePath] = new Entry(size, UtcTicks(lastWriteUtc), sha256);
    }

    private static long UtcTicks(DateTime time) {
        // Local times are converted so the same instant always gives the same key; Unspecified is
        // taken as already UTC.
        return (time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : time).Ticks;
    }
}
