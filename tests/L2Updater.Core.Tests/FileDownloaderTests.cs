using L2Updater.Core;

namespace L2Updater.Core.Tests;

public class FileDownloaderTests : IDisposable {
    private readonly TempFolder _game = new();
    private readonly FileEntry _world = StandIn.Entry("main", "data/world.dat");

    public void Dispose() => _game.Dispose();

    [Theory]
    [InlineData(StandIn.DownMirror + "main/", StandIn.Base + "mirror/main/", true)]
    [InlineData(StandIn.Base + "mirror/classic/", StandIn.Base + "mirror/main/", true)] // same path, other content
    [InlineData(StandIn.DownMirror + "main/", StandIn.Base + "mirror/classic/", false)]
    public async Task Falls_back_to_the_next_mirror(string first, string second, bool succeeds) {
        Task download = new FileDownloader(new HttpClient()).DownloadAsync(_world, [first, second], _game.Path);

        if (succeeds) {
            await download;
            Assert.Equal(_world.Sha256, UpdatePlanner.Sha256OfFile(Path.Combine(_game.Path, "data", "world.dat")));
        }
        else {
            await Assert.ThrowsAsync<UpdateException>(() => download);
        }
    }

    [Fact]
    public async Task Resumes_after_a_pause_with_a_range_request() {
        var handler = new RangeRecorder();
        var gate = new PauseGate();
        bool paused = false;
        var progress = new Recorder<long>(_ => {
            if (!paused) {
                paused = true;
                gate.Pause();
            }
        });
        Task download = new FileDownloader(new HttpClient(handler))
            .DownloadAsync(_world, [StandIn.Base + "mirror/main/"], _game.Path, progress, default, gate);

        await Task.Delay(300);
        Assert.False(download.IsCompleted);
        long kept = progress.Items.Last();
        gate.Resume();

        await download;
        Assert.Equal(new long?[] { null, kept }, handler.From);
        Assert.Equal(_world.Sha256, UpdatePlanner.Sha256OfFile(Path.Combine(_game.Path, "data", "world.dat")));
    }

    private sealed class RangeRecorder : DelegatingHandler {
        public RangeRecorder() : base(new HttpClientHandler()) { }

        public List<long?> From { get; } = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) {
            From.Add(request.Headers.Range?.Ranges.Single().From);
            return base.SendAsync(request, cancellationToken);
        }
    }
}
