using L2Updater.Core;

namespace L2Updater.Core.Tests;

public class SelfUpdaterTests : IDisposable {
    private readonly TempFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Downloads_a_candidate_only_when_it_matches(bool matches) {
        string exe = _folder.Write("L2Updater.exe", "running build");
        byte[] served = File.ReadAllBytes(StandIn.Served("bin/L2Updater.exe"));
        // A digest of 64 zeros differs from the served file's real digest, which forces the
        // mismatch path.
        string sha = matches ? UpdatePlanner.Sha256OfFile(StandIn.Served("bin/L2Updater.exe")) : new string('0', 64);
        var info = new UpdaterInfo("9.9.9", StandIn.Base + "bin/L2Updater.exe", sha, served.Length);
        var updater = new SelfUpdater(new HttpClient());

        if (matches) {
            string candidate = await updater.DownloadAsync(info, exe, null, default);
            Assert.Equal(served, File.ReadAllBytes(candidate));
        }
        else {
            await Assert.ThrowsAsync<UpdateException>(() => updater.DownloadAsync(info, exe, null, default));
            // Only the running build remains, so a rejected download leaves no candidate file
            // behind.
            Assert.Equal(["L2Updater.exe"], Directory.GetFiles(_folder.Path).Select(Path.GetFileName));
        }
    }

    [Fact]
    public void Replace_keeps_the_old_build_beside_until_clean_up() {
        string exe = _folder.Write("L2Updater.exe", "old");
        string candidate = _folder.Write("L2Updater.exe.new", "new");

        SelfUpdater.Replace(exe, candidate);

        Assert.Equal(("new", "old"), (File.ReadAllText(exe), File.ReadAllText(exe + ".old")));
        SelfUpdater.CleanUp(exe);
        Assert.Equal([exe], Directory.GetFiles(_folder.Path));
    }

    /// <summary>
    /// 1.2.0 against 1.2 is not newer, so a missing part counts as zero; 1.10.0 beats 1.9.9 because
    /// parts compare as numbers; an unreadable current version loses to any valid candidate, and an
    /// unreadable candidate never wins.
    /// </summary>
    [Theory]
    [InlineData("1.0.0", "1.0.1", true)]
    [InlineData("1.2.0", "1.2", false)]
    [InlineData("1.10.0", "1.9.9", false)]
    [InlineData("?", "1.0.0", true)]
    [InlineData("1.0.0", "next", false)]
    public void Compares_versions(string current, string candidate, bool newer) {
        Assert.Equal(newer, SelfUpdater.IsNewer(current, candidate));
    }

    [Fact]
    public void Refuses_to_replace_the_runtime() {
        // The path of the running test host is refused, as is a missing path.
        Assert.False(SelfUpdater.CanReplaceSelf(Environment.ProcessPath));
        Assert.False(SelfUpdater.CanReplaceSelf(null));
    }
}
