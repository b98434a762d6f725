using System.Net;
using System.Net.Sockets;
using L2Updater.Core;

namespace L2Updater.Core.Tests;

public class FileDownloaderTests : IDisposable {
    private readonly TempFolder _game = new();
    private readonly FileEntry _world = StandIn.Entry("main", "data/world.dat");

    public void Dispose() => _game.Dispose();

    /// <summary>
    /// Cases: a down mirror then a good one; a mirror whose same path holds other content (a hash
    /// mismatch) then a good one; a down mirror then the wrong one, so every mirror fails and
    /// UpdateException is expected.
    /// </summary>
    [Theory]
    [InlineData(StandIn.DownMirror + "main/", StandIn.Base + "mirror/main/", true)]
    [InlineData(StandIn.Base + "mirror/classic/", StandIn.Base + "mirror/main/", true)] // same path, other content
    [InlineData(StandIn.DownMirror + "main/", StandIn.Base + "mirror/classic/", false)]
    public async Task Falls_back_to_the_next_mirror(string first, string second, bool succeeds) {
        // The task is started here and awaited later, so the failing case can await it inside
        // ThrowsAsync.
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
    public async Task Falls_back_to_the_next_mirror_when_the_connection_resets_mid_body() {
        // Both mirrors are the same URL, so a correct file shows the second attempt recovered from
        // the reset first body.
        await new FileDownloader(new HttpClient(new ResetsFirstBody()))
            .DownloadAsync(_world, [StandIn.Base + "mirror/main/", StandIn.Base + "mirror/main/"], _game.Path);

        Assert.Equal(_world.Sha256, UpdatePlanner.Sha256OfFile(Path.Combine(_game.Path, "data", "world.dat")));
    }

    [Fact]
    public async Task Resumes_after_a_pause_with_a_range_request() {
        var handler = new RangeRecorder();
        var gate = new PauseGate();
        bool paused = false;
        // Only the first progress report pauses the gate; later reports do nothing.
        var progress = new Recorder<long>(_ => {
            if (!paused) {
                paused = true;
                gate.Pause();
            }
        });
        Task download = new FileDownloader(new HttpClient(handler))
            .DownloadAsync(_world, [StandIn.Base + "mirror/main/"], _game.Path, progress, default, gate);

        // After 300 ms the paused download must still be pending, and the last progress value is
        // the byte count it already holds.
        await Task.Delay(300);
        Assert.False(download.IsCompleted);
        long kept = progress.Items.Last();
        gate.Resume();

        await download;
        // The first request carries no Range, and the one after resuming starts exactly at the
        // kept byte count.
        Assert.Equal(new long?[] { null, kept }, handler.From);
        Assert.Equal(_world.Sha256, UpdatePlanner.Sha256OfFile(Path.Combine(_game.Path, "data", "world.dat")));
    }

    private sealed class RangeRecorder : DelegatingHandler {
        public RangeRecorder() : base(new HttpClientHandler()) { }

        public List<long?> From { get; } = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) {
            // Records null for a request without Range; Single throws on a multi-range header.
            From.Add(request.Headers.Range?.Ranges.Single().From);
            return base.SendAsync(request, cancellationToken);
        }
    }

    /// <summary>Answers the first request with a body whose connection is reset after a few bytes; the rest go to the server.</summary>
    private sealed class ResetsFirstBody : DelegatingHandler {
        /// <summary>
        /// Set on the first call, so only that request gets the fake response.
        /// </summary>
        private bool _reset;

        public ResetsFirstBody() : base(new HttpClientHandler()) { }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) {
            if (_reset) {
                return await base.SendAsync(request, cancellationToken);
            }

            _reset = true;
            // Port 0 lets the OS pick a free loopback port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            using (Socket server = await listener.AcceptSocketAsync()) {
                // Sends 100 zero bytes; with linger on and a zero timeout, disposing the socket
                // resets the connection instead of closing it cleanly.
                server.Send(new byte[100]);
                server.LingerState = new LingerOption(true, 0); // close with RST
            }

            listener.Stop();
            // The body is whatever the client socket yields: 100 bytes, then the reset.
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(client.GetStream()) };
        }
    }
}
