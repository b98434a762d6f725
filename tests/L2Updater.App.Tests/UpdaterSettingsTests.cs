/*
 * Tests UpdaterSettings: a save and load round trip of every field, defaults for a missing or
 * malformed file, and ChooseFolder's choice between the program folder and a folder under app
 * data. Each test gets its own temp folder, made in the constructor and deleted recursively in
 * Dispose, which xUnit calls after each test.
 */
using L2Updater.App;

namespace L2Updater.App.Tests;

public sealed class UpdaterSettingsTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "l2u-settings-" + Guid.NewGuid().ToString("N"));

    public UpdaterSettingsTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void SaveThenLoadKeepsEverySetting()
    {
        string file = Path.Combine(_dir, "updater.ini");
        UpdaterSettings saved = new()
        {
            Language = "en",
            ManifestUrl = "https://updates.example/updater/manifest.json?area=2",
            LastSerial = 42,
            LastClient = "main",
        };
        // One Windows path and one path with a space, to show folder values survive the round trip
        // verbatim.
        saved.GameFolders["main"] = @"C:\Games\Main";
        saved.GameFolders["classic"] = "/home/player/classic game";
        saved.Save(file);

        UpdaterSettings loaded = UpdaterSettings.Load(file);

        Assert.Equal("en", loaded.Language);
        Assert.Equal(saved.ManifestUrl, loaded.ManifestUrl);
        Assert.Equal(42, loaded.LastSerial);
        Assert.Equal("main", loaded.LastClient);
        // Both sides are sorted by key because dictionary enumeration order is not guaranteed.
        Assert.Equal(saved.GameFolders.OrderBy(p => p.Key), loaded.GameFolders.OrderBy(p => p.Key));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("\0\u0001garbage\nLastSerial=-5\nLastSerial=12x\n=orphan\nLanguage")]
    public void MissingOrBrokenFileGivesDefaults(string? content)
    {
        string file = Path.Combine(_dir, "updater.ini");
        if (content is not null)
        {
            File.WriteAllText(file, content);
        }

        UpdaterSettings loaded = UpdaterSettings.Load(file);

        Assert.Null(loaded.Language);
        Assert.Null(loaded.ManifestUrl);
        Assert.Equal(0, loaded.LastSerial);
        Assert.Null(loaded.LastClient);
        Assert.Empty(loaded.GameFolders);
    }

    [Fact]
    public void ChooseFolderTakesTheProgramFolderWhenWritable()
    {
        // The temp folder exists and is writable, so it comes back unchanged.
        Assert.Equal(_dir, UpdaterSettings.ChooseFolder(_dir, Path.Combine(_dir, "appdata")));
    }

    [Fact]
    public void ChooseFolderFallsBackToItsOwnFolderUnderAppData()
    {
        string appData = Path.Combine(_dir, "appdata");

        // A program folder that does not exist makes ChooseFolder return a new subfolder directly
        // under appData, which it creates.
        string folder = UpdaterSettings.ChooseFolder(Path.Combine(_dir, "missing"), appData);

        Assert.Equal(appData, Path.GetDirectoryName(folder));
        Assert.True(Directory.Exists(folder));
    }
}
