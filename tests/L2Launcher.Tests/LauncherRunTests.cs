using System.Diagnostics;
using System.Security.Cryptography;

namespace L2Launcher.Tests;

/// <summary>
/// Runs L2Launcher's exe under Mono on the X display against the stand-in server, in a client folder of its
/// own: over HTTPS it must bring the files up to manifest.txt and replace its own exe through the cmd.exe
/// stand-in; the same content over plain HTTP must be refused, with no file taken from it.
/// </summary>
public class LauncherRunTests {
    private static readonly string Repo = FindRepo();

    [Theory]
    [InlineData("https://updates.example/launcher/", true)]
    [InlineData("http://127.0.0.1:8080/", false)]
    public async Task Updates_the_client_and_itself_on_start(string updateUrl, bool updates) {
        string client = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "l2launcher-" + Guid.NewGuid().ToString("N"))).FullName;
        Directory.CreateDirectory(Path.Combine(client, "system"));
        string exe = Path.Combine(client, "L2Updater.exe");
        File.Copy(Path.Combine(Repo, "L2Updater", "L2Launcher", "bin", "Debug", "net48", "L2Updater.exe"), exe);
        File.WriteAllText(Path.Combine(client, "L2Updater.ini"), "UpdateUrl=" + updateUrl + "\n");
        // Each non-comment line is tab-separated; the test reads column 0 as the expected
        // lowercase hex SHA-256 and column 2 as the path relative to the client folder.
        var manifest = File.ReadAllLines(Path.Combine(Repo, "stubs", "server", ".run", "www", "http", "manifest.txt"))
            .Where(line => !line.StartsWith("#")).Select(line => line.Split('\t')).ToList();

        var start = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, WorkingDirectory = client };
        // MONO_IOMAP=all lets Mono resolve Windows-style paths despite differing case or
        // backslashes.
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        start.EnvironmentVariables["DISPLAY"] = Environment.GetEnvironmentVariable("DISPLAY") ?? ":99";
        start.EnvironmentVariables["PATH"] = Path.Combine(Repo, "stubs", "cmd") + ":" + Environment.GetEnvironmentVariable("PATH");
        using Process first = Process.Start(start)!;
        try {
            // HTTPS gets 60 s to finish; the HTTP case is expected to run out its 10 s, which is
            // the window the launcher has to wrongly take files.
            var deadline = DateTime.UtcNow.AddSeconds(updates ? 60 : 10);
            // A missing or locked file hashes to null, which never equals a manifest hash, so
            // polling continues.
            while (!manifest.All(entry => Sha256(Path.Combine(client, entry[2])) == entry[0]) && DateTime.UtcNow < deadline) {
                await Task.Delay(500);
            }

            if (!updates) {
                // A file still missing counts as different here, since Sha256 returns null for it.
                Assert.All(manifest, entry => Assert.NotEqual(entry[0], Sha256(Path.Combine(client, entry[2]))));
                Assert.False(first.HasExited, "the launcher restarted into a build taken over plain HTTP");
                return;
            }

            Assert.All(manifest, entry => Assert.Equal(entry[0], Sha256(Path.Combine(client, entry[2]))));
            Assert.True(first.WaitForExit(10_000), "the launcher did not exit for its restart");
            Assert.False(File.Exists(exe + ".new"));
        }
        finally {
            // the restarted launcher is the cmd stand-in's child, not ours
            Process.Start("pkill", "-f \"" + exe + "\"")!.WaitForExit();
            // In the HTTP case the first launcher is still running and is killed here.
            if (!first.HasExited) first.Kill();
            // A folder still held open is left behind rather than failing the test.
            try { Directory.Delete(client, recursive: true); } catch (IOException) { }
        }
    }

    private static string? Sha256(string file) {
        if (!File.Exists(file)) {
            return null;
        }

        try {
            using FileStream stream = new(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }
        catch (IOException) {
            return null;
        }
    }

    /// <summary>
    /// Walks up from the test binaries' folder to the first folder holding L2Updater.sln, and
    /// throws once it passes the filesystem root.
    /// </summary>
    private static string FindRepo() {
        for (string? dir = AppContext.BaseDirectory; dir is not null; dir = Path.GetDirectoryName(dir)) {
            if (File.Exists(Path.Combine(dir, "L2Updater.sln"))) {
                return dir;
            }
        }

        throw new DirectoryNotFoundException("repository root not found");
    }
}
