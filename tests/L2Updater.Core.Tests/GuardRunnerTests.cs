/*
 * Tests GuardRunner: Decide's mapping of exit codes to GuardDecision, BuildStartInfo's command
 * line and its null or throwing cases, and RunAsync's result for a normal exit, a process that
 * cannot start and one that outlasts its timeout. The RunAsync tests start sh and sleep, so they
 * need a Unix-like host.
 */
using System.Diagnostics;
using L2Updater.Core;

namespace L2Updater.Core.Tests;

public class GuardRunnerTests {
    private static ClientInfo Client(string? guard) =>
        new("main", new Dictionary<string, string> { ["en"] = "Main" }, "l2.exe", "", "https://u.example/f.json",
            ["https://m.example/"], [], guard);

    [Theory]
    [InlineData(10, GuardDecision.BlockVirtualMachine)]
    [InlineData(30, GuardDecision.BlockUntrustedServer)]
    [InlineData(40, GuardDecision.BlockRejected)]
    [InlineData(70, GuardDecision.BlockOutdatedLauncher)]
    [InlineData(0, GuardDecision.Allow)]
    [InlineData(null, GuardDecision.Allow)]
    public void Decide_maps_exit_codes(int? exitCode, GuardDecision expected) {
        Assert.Equal(expected, GuardRunner.Decide(exitCode));
    }

    [Fact]
    public void Builds_the_guard_command_line() {
        using var game = new TempFolder();
        string guard = game.Write("guard/guard.exe", "x");

        ProcessStartInfo info = GuardRunner.BuildStartInfo(Client("guard/guard.exe"), game.Path, "1.2.3")!;
        // A version holding ';' and a space makes the whole version flag drop out, leaving just
        // "run".
        ProcessStartInfo odd = GuardRunner.BuildStartInfo(Client("guard/guard.exe"), game.Path, "1.2; rm")!;

        Assert.Equal(guard, info.FileName);
        Assert.Equal(Path.GetDirectoryName(guard), info.WorkingDirectory);
        // On .NET Framework, Polyfill's ArgumentList writes through to Arguments.
        Assert.Equal("run --launcher-version 1.2.3", info.Arguments);
        Assert.Equal("run", odd.Arguments);
        // No declared guard and a declared but absent guard file both give null rather than an
        // error; only an escaping path throws.
        Assert.Null(GuardRunner.BuildStartInfo(Client(null), game.Path));
        Assert.Null(GuardRunner.BuildStartInfo(Client("guard/missing.exe"), game.Path));
        Assert.Throws<UnsafePathException>(() => GuardRunner.BuildStartInfo(Client("../guard.exe"), game.Path));
    }

    [Fact]
    public async Task Returns_the_exit_code_or_null_when_it_cannot_run() {
        // sh exiting with 40 yields 40; an exe that cannot be started yields null instead of
        // throwing.
        Assert.Equal(40, await GuardRunner.RunAsync(new ProcessStartInfo("sh", "-c \"exit 40\"") { UseShellExecute = false }, TimeSpan.FromSeconds(20)));
        Assert.Null(await GuardRunner.RunAsync(new ProcessStartInfo("/nonexistent/guard") { UseShellExecute = false }, TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task A_guard_that_hangs_is_killed_at_the_timeout() {
        var watch = Stopwatch.StartNew();

        // A 300 ms timeout on a 30 s sleep yields null, and the elapsed time shows the process was
        // ended rather than waited for.
        int? code = await GuardRunner.RunAsync(new ProcessStartInfo("sleep", "30") { UseShellExecute = false }, TimeSpan.FromMilliseconds(300));

        Assert.Null(code);
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20));
    }
}
