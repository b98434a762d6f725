using System.ComponentModel;
using System.Diagnostics;

namespace L2Updater.Core;

/// <summary>
/// Runs the guard executable declared by the manifest before the game is launched and maps its exit code onto a
/// <see cref="GuardDecision" />. A guard that is absent, fails to start or does not finish in time yields no exit
/// code, which resolves to <see cref="GuardDecision.Allow" />.
/// </summary>
public static class GuardRunner {
    /// <summary>Wall-clock ceiling for the guard process.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Builds the start info for the manifest guard: FileName is the guard exe resolved under
    /// <paramref name="gameRoot"/> via <see cref="PathGuard"/>, the working directory is the guard's own directory,
    /// no window is created, and the arguments are <c>run</c> followed by an optional
    /// <c>--launcher-version &lt;v&gt;</c>, each added as a separate <see cref="ProcessStartInfo.ArgumentList" /> element.
    /// </summary>
    /// <param name="client">Parsed manifest.</param>
    /// <param name="gameRoot">Game directory (absolute).</param>
    /// <param name="launcherVersion">
    /// Updater version to forward as <c>--launcher-version &lt;v&gt;</c>; forwarded only when it is 1 to 20 characters
    /// of digits and dots.
    /// </param>
    /// <returns>Process start info for <see cref="Process.Start(ProcessStartInfo)"/>, or null when the manifest
    /// declares no guard binary or the binary is missing.</returns>
    /// <exception cref="UnsafePathException">The declared guard path is unsafe (absolute, Windows-rooted, '..').</exception>
    public static ProcessStartInfo? BuildStartInfo(ClientInfo client, string gameRoot, string? launcherVersion = null) {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(gameRoot);

        if (client.Guard is null) {
            return null; // no guard declared: nothing to run
        }

        // Resolve throws on an unsafe path, so a bad guard path fails hard, while a missing file
        // only skips the guard.
        string guardPath = PathGuard.Resolve(gameRoot, client.Guard);
        if (!File.Exists(guardPath)) {
            return null; // declared but absent: treat as nothing to run rather than a hard failure
        }

        var info = new ProcessStartInfo {
            FileName = guardPath,
            WorkingDirectory = Path.GetDirectoryName(guardPath) ?? gameRoot,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        info.ArgumentList.Add("run");
        // forward the version only when it is a short dotted numeric, as one discrete argument
        if (launcherVersion is { Length: > 0 and <= 20 } && launcherVersion.All(c => char.IsAsciiDigit(c) || c == '.')) {
            info.ArgumentList.Add("--launcher-version");
            info.ArgumentList.Add(launcherVersion);
        }
        return info;
    }

    /// <summary>
    /// Runs the guard and waits for it to exit, bounded by <paramref name="timeout"/>. Failures (process failed to
    /// start, I/O error, timeout) are treated as "guard did not answer" and return null.
    /// </summary>
    /// <param name="info">Start info from <see cref="BuildStartInfo"/>.</param>
    /// <param name="timeout">Wall-clock ceiling.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The guard exit code, or null when it could not run / did not finish in time.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="info"/> is null.</exception>
    public static async Task<int?> RunAsync(ProcessStartInfo info, TimeSpan timeout, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(info);

        // redirect both streams so the guard's output does not reach the console
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;

        Process? process;
        try {
            process = Process.Start(info);
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or IOException) {
            return null; // could not even start: advisory, do not block
        }

        if (process is null) {
            return null;
        }

        using (process) {
            // drain (and discard) both streams in the background; do not await them — only the process exit matters
            _ = process.StandardOutput.ReadToEndAsync();
            _ = process.StandardError.ReadToEndAsync();

            using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutSource.CancelAfter(timeout);
            try {
                await process.WaitForExitAsync(timeoutSource.Token);
            }
            catch (OperationCanceledException) {
                // timeout (or caller cancel): kill the hung guard, then give up
                try {
                    // The whole tree is killed so child processes started by the guard do not
                    // outlive it.
                    process.Kill(entireProcessTree: true);
                }
                catch (Exception exception) when (exception is InvalidOperationException or Win32Exception) {
                    // already gone: nothing to kill
                }

                // A caller cancellation is rethrown; only a timeout turns into null, which Decide
                // maps to Allow.
                cancellationToken.ThrowIfCancellationRequested();
                return null;
            }

            // Read only after the process has exited; both the timeout and the cancel paths return
            // before reaching this line.
            return process.ExitCode;
        }
    }

    /// <summary>
    /// Maps a guard exit code onto a launch decision: 10 virtual machine, 30 untrusted server, 40 rejected,
    /// 70 outdated launcher; any other code, or no code, allows the launch.
    /// </summary>
    /// <param name="exitCode">Guard exit code, or null when the guard could not be run.</param>
    /// <returns>The decision to act on.</returns>
    public static GuardDecision Decide(int? exitCode) => exitCode switch {
        10 => GuardDecision.BlockVirtualMachine,
        30 => GuardDecision.BlockUntrustedServer,
        40 => GuardDecision.BlockRejected,
        70 => GuardDecision.BlockOutdatedLauncher,
        _ => GuardDecision.Allow
    };
}
