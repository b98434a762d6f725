using System.Diagnostics;
using System.Text.Json;
using MineNia;
using Nova;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MineNia.Tests;

/// <summary>
/// Runs MineNia's update logic against the stand-in patch server (stubs/server/generate_patch.py,
/// served by stubs/server/start.sh) with the built-in deployment.
/// </summary>
public sealed class PatchServerTests : IDisposable
{
    /// <summary>
    /// The repository root, used to reach the generator script and the served version.json.
    /// </summary>
    static readonly string Repo = FindRepo();
    readonly string folder = Path.Combine(Path.GetTempPath(), "minenia-tests", Guid.NewGuid().ToString("N"));
    readonly string root, launcher;
    readonly HttpClient http = Local.Http();
    readonly Deployment d = Deployment.LoadPublic();

    public PatchServerTests()
    {
        root = Directory.CreateDirectory(Path.Combine(folder, "game")).FullName;
        launcher = Directory.CreateDirectory(Path.Combine(folder, "launcher")).FullName;
    }

    public void Dispose()
    {
        http.Dispose();
        // Deletes the game and launcher folders and everything written into them.
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task InstallIntoEmptyFolderWritesEveryFileAndTheReceipt()
    {
        var patcher = new Patcher(http, d);
        var manifest = await patcher.Manifest();
        var offer = await patcher.CheckGameInstall(root, launcher);
        // On an empty folder the offer counts every manifest file and the sum of their sizes.
        Assert.Equal(manifest.Files.Length, offer.FileCount);
        Assert.Equal(manifest.Files.Sum(f => f.Size), offer.DownloadBytes);

        await patcher.InstallGame(root, launcher, offer, _ => { });

        foreach (var file in manifest.Files)
            Assert.Equal(file.Sha256, await Local.FileHash(Path.Combine(file.Path == "NovaAntiCheat.exe" ? launcher : root, file.Path)));
        // No install cache is left behind after a successful install.
        Assert.False(Directory.Exists(Path.Combine(root, ".nova", "install-cache")));
        // The receipt names the published release, so the check reads no files and finds nothing to do.
        Assert.Null(await patcher.CheckForGameUpdate(root));
    }

    [Fact]
    public async Task CheckAfterNewerReleaseStagesAndAppliesIt()
    {
        await Install();
        // Republishes under the next release number, so the served build now differs from the
        // installed receipt.
        Publish(Published() + 1);
        var patcher = new Patcher(http, d);

        var offer = await patcher.CheckForGameUpdate(root);
        // Published() now reads the newly generated build number.
        Assert.Equal(Published().ToString(), offer!.Build);
        var staged = await patcher.StageGameUpdate(root, offer);
        // After the staged update applies, the update cache holds no files and a further check
        // finds nothing to do.
        Assert.True(await patcher.TryApplyStagedGameUpdate(staged));

        var bin = (await patcher.Manifest()).Files.Single(f => f.Path == "system/L2.bin");
        Assert.Equal(bin.Sha256, await Local.FileHash(Path.Combine(root, bin.Path)));
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(root, ".nova", "update-cache")));
        Assert.Null(await patcher.CheckForGameUpdate(root));
    }

    [Fact]
    public async Task RepairRestoresDamagedFile()
    {
        await Install();
        string damaged = Path.Combine(root, "system", "Interface.u");
        File.WriteAllText(damaged, "damaged");

        // Repair reports one file restored, the one overwritten above.
        Assert.Equal(1, await new Patcher(http, d).Repair(root, _ => { }));
        var file = (await new Patcher(http, d).Manifest()).Files.Single(f => f.Path == "system/Interface.u");
        Assert.Equal(file.Sha256, await Local.FileHash(damaged));
    }

    [Fact]
    public async Task PreparePlayReplacesChangedProtectedFile()
    {
        await Install();
        string play = Path.Combine(root, "system", "L2.exe");
        // Appending text changes the play executable's hash, and PreparePlay is expected to bring
        // back the manifest's copy.
        File.AppendAllText(play, "changed");

        await PublicRelease.PreparePlay(http, launcher, root, d);

        var file = (await new Patcher(http, d).Manifest()).Files.Single(f => f.Path == d.PlayExecutable);
        Assert.Equal(file.Sha256, await Local.FileHash(play));
    }

    [Fact]
    public async Task PreparePlayWithoutLobbyMapAsksForRepair()
    {
        await Install();
        File.Delete(Path.Combine(root, "system", "data", "maps", "Lobby01.unr"));

        // A missing lobby map is not fetched here; PreparePlay throws and names the relative path
        // so a repair can be offered.
        var error = await Assert.ThrowsAsync<GameFilesNeedRepairException>(() => PublicRelease.PreparePlay(http, launcher, root, d));
        Assert.Equal("system/data/maps/Lobby01.unr", error.RelativePath);
    }

    [Theory]
    [InlineData("https://updates.example/patch/news.txt")]
    [InlineData("https://updates.example/patch/legacy/news.txt")]
    public async Task NewsReadsBothFormatsNewestFirst(string url)
    {
        var posts = await NewsFeed.Read(http, new Uri(url));

        // The current and legacy news formats yield the same three posts in the same order.
        Assert.Equal(["updates", "events", "maintenance"], posts.Select(p => p.Category));
        Assert.Equal("Patch installed", posts[0].Title);
        Assert.StartsWith("The game files were updated.", posts[0].Body);
    }

    [Fact]
    public async Task WeatherReplyIsReadAndTaggedForThePage()
    {
        var reply = Assert.IsType<WeatherReply>(await LocalWeather.Read("weather:now", CancellationToken.None));

        Assert.True(reply.Ok);
        Assert.NotEmpty(reply.Forecast);
        // Serialized as object, the reply carries a type field set to weather for the page.
        Assert.Contains("\"type\":\"weather\"", JsonSerializer.Serialize<object>(reply));
    }

    [Fact]
    public async Task WeatherTimeoutIsAnUnavailableReply()
    {
        // SilentServer never answers, so the 200 ms timeout trips, and LocalWeather turns that
        // into a failed reply instead of throwing.
        using var silent = new HttpClient(new SilentServer()) { Timeout = TimeSpan.FromMilliseconds(200) };
        var reply = Assert.IsType<WeatherReply>(await LocalWeather.Read("weather:now", CancellationToken.None, silent));

        Assert.False(reply.Ok);
        Assert.Equal("Weather service is unavailable.", reply.Message);
    }

    [Theory]
    [InlineData("\"weatherUrl\": \"https://updates.example/patch/weather.json\"", "\"weatherUrl\": \"http://updates.example/patch/weather.json\"")]
    [InlineData("\"weatherUrl\": \"https://updates.example/patch/weather.json\",", "")]
    [InlineData("\"newsUrl\": \"https://updates.example/patch/news.txt\"", "\"newsUrl\": \"https://user@updates.example/patch/news.txt\"")]
    [InlineData("\"protectedFiles\": [ \"system/L2.exe\",", "\"protectedFiles\": [")]
    public void DeploymentRefusesUnsafeSettings(string from, string to)
    {
        // The embedded deployment is the baseline text, and each test writes a copy beside the
        // test binaries for Load to read.
        using var embedded = typeof(Deployment).Assembly.GetManifestResourceStream("nova-deployment.json")!;
        string official = new StreamReader(embedded).ReadToEnd();
        string file = Path.Combine(AppContext.BaseDirectory, "nova-deployment.json");
        // This assert keeps the refusal check from passing only because the text to replace is no
        // longer present.
        Assert.Contains(from, official);
        try
        {
            File.WriteAllText(file, official);
            // An unchanged copy loads and matches the built-in settings, so the failure below
            // comes only from the edit.
            Assert.Equal(Deployment.LoadPublic().WeatherUrl, Deployment.Load().WeatherUrl);
            // The edits are a plain http weather URL, a removed weather URL, a news URL with user
            // info, and system/L2.exe dropped from the protected files.
            File.WriteAllText(file, official.Replace(from, to));
            Assert.Throws<InvalidDataException>(Deployment.Load);
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void GuardMonitorFollowsStatusFileUntilExit()
    {
        // The monitor is expected to read its stage from a status file named after the run id in
        // Local.StateDir.
        string run = Guid.NewGuid().ToString("N"), status = Path.Combine(Local.StateDir, run + ".json");
        Directory.CreateDirectory(Local.StateDir);
        // A two-second sleep process gives the monitor something that exits on its own.
        using var guard = new GuardMonitor(Process.Start("sleep", "2")!, run, 0);
        try
        {
            // Before any status file exists, Poll reports the process alive and the stage as
            // checking.
            Assert.True(guard.Poll());
            Assert.Equal("checking", guard.Stage);
            File.WriteAllText(status, "{ \"stage\": \"running\" }");
            Assert.True(guard.Poll());
            Assert.Equal("running", guard.Stage);
            File.WriteAllText(status, "{ \"stage\": \"idle\" }");
            // Waiting past the two seconds lets the process exit, so Poll returns false and keeps
            // the last stage it read.
            Thread.Sleep(2500);
            Assert.False(guard.Poll());
            Assert.Equal("idle", guard.Stage);
        }
        finally { File.Delete(status); }
    }

    /// <summary>Takes the request and never answers.</summary>
    sealed class SilentServer : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // Delay(-1) waits until the token is cancelled, which the client timeout does.
            await Task.Delay(-1, token);
            return new HttpResponseMessage();
        }
    }

    async Task Install()
    {
        var patcher = new Patcher(http, d);
        // Installs into the empty folders using the offer that the check computes.
        await patcher.InstallGame(root, launcher, await patcher.CheckGameInstall(root, launcher), _ => { });
    }

    static int Published() =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(Repo, "stubs/server/.run/www/https/patch/version.json"))).RootElement.GetProperty("build").GetInt32();

    static void Publish(int release)
    {
        // Runs the generator over the served www folder for the given release; a nonzero exit
        // fails the test.
        using var generator = Process.Start(new ProcessStartInfo("python3",
            $"\"{Repo}/stubs/server/generate_patch.py\" \"{Repo}/stubs/server/.run/www\" --release {release}") { UseShellExecute = false })!;
        generator.WaitForExit();
        Assert.Equal(0, generator.ExitCode);
    }

    static string FindRepo()
    {
        for (string? dir = AppContext.BaseDirectory; dir is not null; dir = Path.GetDirectoryName(dir))
            if (File.Exists(Path.Combine(dir, "L2Updater.sln"))) return dir;
        throw new DirectoryNotFoundException("repository root not found");
    }
}
