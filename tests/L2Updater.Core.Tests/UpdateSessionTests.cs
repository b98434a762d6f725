using L2Updater.Core;

namespace L2Updater.Core.Tests;

public class UpdateSessionTests : IDisposable {
    private readonly TempFolder _game = new();
    private readonly UpdateSession _session = StandIn.Session();

    public void Dispose() => _game.Dispose();

    /// <summary>
    /// Loads and verifies the named manifest and picks the client by id, where Single throws unless
    /// exactly one matches; it then fetches that client's file list.
    /// </summary>
    private async Task<(ClientInfo Client, FileList Files)> LoadAsync(string id, string manifest = "manifest.json") {
        Manifest loaded = await _session.LoadManifestAsync(StandIn.Base + manifest, 100, default);
        ClientInfo client = loaded.Clients.Single(c => c.Id == id);
        return (client, await _session.LoadFileListAsync(client, default));
    }

    [Fact]
    public async Task Updates_a_folder_then_finds_it_up_to_date() {
        _game.Write("system/old.dll", "listed for deletion");
        string userFile = _game.Write("system/guard.ini", "exit_code=40");
        (ClientInfo client, FileList files) = await LoadAsync("main");
        var progress = new Recorder<UpdateProgress>();

        UpdateResult first = await _session.UpdateAsync(client, files, _game.Path, false, progress, default);

        // First run: four downloads, old.dll deleted and guard.ini kept; the second run below
        // gives 0, 0, 4, 1 with all four files already current.
        Assert.Equal(new UpdateResult(4, 1, 0, 1), first);
        Assert.All(files.Files.Where(f => !f.User), f =>
            Assert.Equal(f.Sha256, UpdatePlanner.Sha256OfFile(Path.Combine(_game.Path, f.Path))));
        Assert.False(File.Exists(Path.Combine(_game.Path, "system/old.dll")));
        Assert.Equal("exit_code=40", File.ReadAllText(userFile));
        UpdateProgress last = progress.Items.Last();
        // The last report is on the fourth file with every byte done.
        Assert.Equal((4, last.BytesTotal), (last.FileIndex, last.BytesDone));
        Assert.Equal(new UpdateResult(0, 0, 4, 1), await _session.UpdateAsync(client, files, _game.Path, false, null, default));
    }

    [Fact]
    public async Task Full_check_repairs_a_file_changed_behind_the_cache() {
        (ClientInfo client, FileList files) = await LoadAsync("classic");
        await _session.UpdateAsync(client, files, _game.Path, false, null, default);
        string world = Path.Combine(_game.Path, "data", "world.dat");
        DateTime written = File.GetLastWriteTimeUtc(world);
        // Overwriting the first byte changes the content but keeps the size.
        using (var stream = new FileStream(world, FileMode.Open)) {
            stream.WriteByte(0);
        }

        // Restoring the write time makes size and time match the cache again, so only a full check
        // notices the change.
        File.SetLastWriteTimeUtc(world, written);
        var scan = new Recorder<ScanProgress>();

        // Passing true asks for a full check, and the scan recorder sees every listed file.
        UpdateResult result = await _session.UpdateAsync(client, files, _game.Path, true, null, default, scan);

        Assert.Equal(1, result.Downloaded);
        Assert.Equal(files.Files.Count, scan.Items.Last().FileIndex);
        Assert.Equal(StandIn.Entry("classic", "data/world.dat").Sha256, UpdatePlanner.Sha256OfFile(world));
    }

    [Theory]
    [InlineData("test/bad-signature/manifest.json")]
    [InlineData("test/old-serial/manifest.json")]
    [InlineData("test/expired/manifest.json")]
    public async Task Refuses_a_tampered_manifest(string manifest) {
        await Assert.ThrowsAsync<ManifestException>(() => _session.LoadManifestAsync(StandIn.Base + manifest, 100, default));
    }

    [Fact]
    public async Task Refuses_a_file_list_whose_hash_differs() {
        await Assert.ThrowsAsync<ManifestException>(() => LoadAsync("classic", "test/bad-files-hash/manifest.json"));
    }

    [Fact]
    public async Task An_unreachable_server_is_an_update_failure() {
        var error = await Assert.ThrowsAsync<UpdateException>(() => _session.LoadManifestAsync(StandIn.DownMirror + "manifest.json", 0, default));
        // The error names the mirror's port, so the unreachable server is identifiable from the
        // message.
        Assert.Contains("9443", error.Message);
    }
}
