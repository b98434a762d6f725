/*
 * Turns slot and guard counts into what the launcher may do next, wraps a running guard process
 * with the run and start time that identify it, and fetches weather over a bounded HTTP client.
 * GuardMonitor owns its Process handle until Dispose, and Restore rebuilds one only while the live
 * process still matches a stored identity. Weather failures come back as unsuccessful replies, not
 * exceptions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Nova;

namespace MineNia;

internal readonly record struct GameAvailability(int Active, bool CanPlay, bool CanManage)
{
    /// <summary>Maps the account-global release/acknowledgement state into what this client may safely attempt next.</summary>
    internal static GameAvailability Read(int occupied, int ready, int tracked, bool pending, bool working)
    {
        // Taking the larger count keeps a guard that is tracked but has no occupied slot counted
        // as active. Example: occupied 2, ready 2, tracked 1 gives active 2 and CanPlay true but
        // CanManage false; occupied 1 with tracked 2 fails occupied >= tracked, so CanPlay is
        // false.
        int active = Math.Max(tracked, occupied);

        // A single acknowledgement covers all game instances. New work is safe only when every
        // occupied slot acknowledged it. A missing beacon for an occupied slot is lifecycle
        // uncertainty, not a disposable stopped file.
        bool readyForAnother = !working && !pending && ready == occupied && occupied >= tracked;

        // A guard can be mechanically cleared only before any slot is occupied. Under the account
        // lock, zero occupied slots and zero tracked guards prove there is no guard for this folder yet.
        return new GameAvailability(active, readyForAnother, !working && active == 0);
    }
}

/// <summary>Identifies the guard that physically owns one long-session acknowledgement.</summary>
internal sealed record GuardIdentity(int GuardPid, string Run, long Started);

internal sealed class GuardMonitor : IDisposable
{
    public GuardIdentity Identity { get; }
    private readonly Process process;
    private readonly string statusFile;
    public string Stage { get; private set; } = "checking";

    /// <summary>
    /// The monitor takes ownership of process and disposes it in Dispose; the status file is the
    /// run string plus .json in the state directory.
    /// </summary>
    public GuardMonitor(Process process, string run, long started)
    {
        this.process = process;
        Identity = new(process.Id, run, started);
        statusFile = Path.Combine(Local.StateDir, run + ".json");
    }

    /// <summary>A process identity must not be trusted through a transient Windows query failure.</summary>
    public static long StartedAt(Process process)
    {
        // Returns 0 when Windows denies the query or the process has exited; Restore rejects
        // stored starts of 0 or less, so an unreadable time never matches a stored identity.
        try { return process.StartTime.ToUniversalTime().Ticks; }
        catch (System.ComponentModel.Win32Exception) { return 0; }
        catch (InvalidOperationException) { return 0; }
    }

    /// <summary>Restores only a still-running NovaAntiCheat process whose creation time matches this identity.</summary>
    public static GuardMonitor? Restore(GuardIdentity identity)
    {
        // The "N" format accepts only 32 hex digits, so a run that passes cannot put path
        // separators into the status file name.
        if (!Guid.TryParseExact(identity.Run, "N", out _) || identity.GuardPid <= 0 || identity.Started <= 0) return null;
        Process? process = null;
        try
        {
            process = Process.GetProcessById(identity.GuardPid);

            // Checking name and start time stops a process id that another program has reused from
            // being taken for the guard.
            if (!process.ProcessName.Equals(
                "NovaAntiCheat",
                StringComparison.OrdinalIgnoreCase) || StartedAt(process) != identity.Started)
                return null;

            var monitor = new GuardMonitor(process, identity.Run, identity.Started);
            // Clearing the local hands the handle to the monitor, so the finally block disposes it
            // only on the rejection and exception paths.
            process = null;
            return monitor;
        }
        catch (Exception ex) when (ex is ArgumentException or System.ComponentModel.Win32Exception
            or InvalidOperationException) { return null; }
        finally { process?.Dispose(); }
    }

    /// <summary>
    /// True while the guard process runs. Each call also takes Stage from the guard's status file,
    /// <c>&lt;state dir&gt;/&lt;run&gt;.json</c>, which the guard replaces whole (write a temporary file, then
    /// move it over) whenever its stage changes: <c>{ "stage": "launching" }</c>. The stages are
    /// "checking" (before the file exists), "launching" (the game is starting), "running" (the game
    /// is up), then "idle" when the game has exited normally or "failed" when protection stopped
    /// it. A missing, locked or half-written file leaves Stage as it was.
    /// </summary>
    public bool Poll()
    {
        // Exit is read first, so a stage the guard wrote just before exiting is still picked up.
        bool running;
        try { process.Refresh(); running = !process.HasExited; }
        catch (InvalidOperationException) { running = false; }
        try
        {
            using var stream = new FileStream(statusFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var status = JsonSerializer.Deserialize<GuardStatus>(stream, Deployment.Json);
            if (!string.IsNullOrWhiteSpace(status?.Stage)) Stage = status!.Stage!;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        return running;
    }

    private sealed record GuardStatus(string? Stage);

    public void Dispose() => process.Dispose();
    private bool Same(Process candidate) => candidate.Id == Identity.GuardPid;
}

/// <summary>Loads weather from the signed server and falls back only when the endpoint is unavailable.</summary>
internal static class LocalWeather
{
    /// <summary>
    /// One client is shared by all reads. It refuses redirects, keeps no cookies and decompresses
    /// gzip, and a body over 512 KiB makes the buffered read throw HttpRequestException, which Read
    /// reports as unavailable.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        AutomaticDecompression = System.Net.DecompressionMethods.GZip
    })
    {
        Timeout = TimeSpan.FromSeconds(8),
        MaxResponseContentBufferSize = 512 * 1024
    };

    public static async Task<object> Read(
        string action,
        CancellationToken token,
        HttpClient? transport = null)
    {
        if (!Deployment.TryDefault(out var deployment))
            return new WeatherReply(false, [], "Server identity is unavailable");

        // A supplied transport replaces the shared client and brings its own limits, so the byte
        // length is checked again below.
        var client = transport ?? Client;
        try
        {
            using var response = await client.GetAsync(
                deployment.WeatherUrl,
                HttpCompletionOption.ResponseContentRead,
                token);
            if (!response.IsSuccessStatusCode)
                return new WeatherReply(false, [], $"Weather service returned HTTP {(int)response.StatusCode}.");

            byte[] bytes = await response.Content.ReadAsByteArrayAsync(token);
            if (bytes.LongLength > 512 * 1024)
                return new WeatherReply(false, [], "Weather response is too large.");

            try { return JsonSerializer.Deserialize<WeatherReply>(bytes)!; }
            catch (JsonException ex)
            {
                LogSink.Write(LogLevel.Info, $"Weather response could not be read: {ex.Message}");
                return new WeatherReply(false, [], "Weather response is not valid.");
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TimeoutException
            or InvalidOperationException or IOException
            || ex is OperationCanceledException && !token.IsCancellationRequested)
        {
            // Only these exception types become the generic failure reply, the client's timeout
            // among them; cancellation through token is not and reaches the caller.
            return new WeatherReply(false, [], "Weather service is unavailable.");
        }
    }
}

/// <summary>
/// PublishedAt keeps the publisher's UTC offset along with the instant.
/// </summary>
internal sealed record Announcement(
    string Category,
    string Title,
    string Body,
    DateTimeOffset PublishedAt);
