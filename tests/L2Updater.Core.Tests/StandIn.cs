using System.Security.Cryptography;

namespace L2Updater.Core.Tests;

/// <summary>The stand-in update server's content and key (laid out by <c>stubs/server/start.sh</c>).</summary>
internal static class StandIn {
    public const string Base = "https://updates.example/updater/";
    public const string DownMirror = "https://updates.example:9443/mirror/";

    /// <summary>
    /// Resolved once, on first use of the class; if no ancestor holds L2Updater.sln the type
    /// initializer throws, and every test touching StandIn fails.
    /// </summary>
    public static readonly string Run = FindRun();

    public static string Served(string relative) => Path.Combine(Run, "www", "https", "updater", relative);

    public static UpdateSession Session(HttpClient? http = null) =>
        new(http ?? new HttpClient(), new SignatureVerifier([File.ReadAllBytes(Path.Combine(Run, "keys", "stand-in.pub.der"))]));

    /// <summary>The entry of a served mirror file, figures read from the file itself.</summary>
    public static FileEntry Entry(string client, string path) {
        byte[] data = File.ReadAllBytes(Served("mirror/" + client + "/" + path));
        // Size and lowercase hex digest come from the served bytes, and the entry is never marked
        // as a user file.
        return new FileEntry(path, data.Length, Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant(), false);
    }

    private static string FindRun() {
        for (string? dir = AppContext.BaseDirectory; dir is not null; dir = Path.GetDirectoryName(dir)) {
            if (File.Exists(Path.Combine(dir, "L2Updater.sln"))) {
                return Path.Combine(dir, "stubs", "server", ".run");
            }
        }

        throw new DirectoryNotFoundException("repository root not found");
    }
}

/// <summary>Collects reports on the reporting thread, in order.</summary>
internal sealed class Recorder<T> : IProgress<T> {
    private readonly Action<T>? _onReport;

    public Recorder(Action<T>? onReport = null) {
        _onReport = onReport;
    }

    public List<T> Items { get; } = new();

    public void Report(T value) {
        // The lock keeps reports arriving on different threads from corrupting the list; the
        // callback runs outside it.
        lock (Items) {
            Items.Add(value);
        }

        _onReport?.Invoke(value);
    }
}

/// <summary>A clock that moves only when told.</summary>
internal sealed class ManualClock : TimeProvider {
    private long _ticks;

    /// <summary>
    /// One timestamp unit is one TimeSpan tick, so the ticks added by Advance convert straight into
    /// elapsed time.
    /// </summary>
    public override long TimestampFrequency => TimeSpan.TicksPerSecond;

    public void Advance(TimeSpan by) => _ticks += by.Ticks;

    public override long GetTimestamp() => _ticks;
}
