namespace L2Updater.Core;

/// <summary>
/// Cooperative pause for the single download pipeline. The pump waits
/// here between files/chunks: pausing stops the next HTTP request.
/// </summary>
public sealed class PauseGate
{
    /// <summary>
    /// Null means not paused; a non-null source is what waiters block on until Resume completes it.
    /// </summary>
    private TaskCompletionSource? _resume;

    /// <summary>True while the gate is armed. Driven purely by
    /// <see cref="Pause"/>/<see cref="Resume"/> — independent of whether
    /// anyone is actually awaiting <see cref="WaitAsync"/>.
    /// </summary>
    public bool IsPaused
    {
        get { return Volatile.Read(ref _resume) != null; }
    }

    /// <summary>Arm the gate. Already-armed is a no-op.</summary>
    public void Pause()
    {
        // Only installs a new source when none exists, so repeated Pause calls keep the source
        // existing waiters hold.
        Interlocked.CompareExchange(
            ref _resume,
            new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously),
            null);
    }

    /// <summary>
    /// Disarm the gate and release any waiter.
    /// </summary>
    public void Resume()
    {
        // Swapping to null before completing makes a later WaitAsync pass straight through even if
        // it races with TrySetResult.
        TaskCompletionSource? armed = Interlocked.Exchange(ref _resume, null);
        armed?.TrySetResult();
    }

    /// <summary>
    /// Completes when the gate is disarmed (immediately if it is not
    /// armed). A cancelled <paramref name="cancellationToken"/> cancels
    /// the task — that is how cancel propagates out of a paused wait.
    /// </summary>
    public Task WaitAsync(CancellationToken cancellationToken = default)
    {
        TaskCompletionSource? armed = Volatile.Read(ref _resume);
        // Cancellation only abandons this wait; the gate stays armed for other waiters.
        return armed == null ? Task.CompletedTask : armed.Task.WaitAsync(cancellationToken);
    }
}
