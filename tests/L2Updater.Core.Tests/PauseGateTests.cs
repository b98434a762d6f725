/*
 * Checks that a PauseGate lets waiters through while open and holds them after Pause until Resume,
 * with two Pause calls needing one Resume. Cancelling a held wait throws
 * OperationCanceledException and leaves the gate paused.
 */
using L2Updater.Core;

namespace L2Updater.Core.Tests;

public class PauseGateTests {
    [Fact]
    public async Task Holds_waiters_until_resumed() {
        var gate = new PauseGate();
        Assert.True(gate.WaitAsync().IsCompleted);

        gate.Pause();
        gate.Pause();
        Task waiter = gate.WaitAsync();
        Assert.True(gate.IsPaused);
        Assert.False(waiter.IsCompleted);

        gate.Resume();
        // The five-second bound keeps a broken Resume from hanging the test run.
        await waiter.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(gate.IsPaused);
    }

    [Fact]
    public async Task Cancel_ends_a_paused_wait_but_keeps_the_gate() {
        var gate = new PauseGate();
        gate.Pause();
        using var cancel = new CancellationTokenSource();
        Task waiter = gate.WaitAsync(cancel.Token);

        cancel.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiter);
        Assert.True(gate.IsPaused);
    }
}
