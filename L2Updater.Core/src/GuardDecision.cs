namespace L2Updater.Core;

/// <summary>What <see cref="GuardRunner.Decide"/> makes of the guard's exit code.</summary>
public enum GuardDecision {
    /// <summary>The game may start.</summary>
    Allow,
    /// <summary>Exit code 10: the guard found a virtual machine.</summary>
    BlockVirtualMachine,
    /// <summary>Exit code 30: the game server is not trusted.</summary>
    BlockUntrustedServer,
    /// <summary>Exit code 40: the guard rejected the launch.</summary>
    BlockRejected,
    /// <summary>Exit code 70: the launcher is outdated.</summary>
    BlockOutdatedLauncher
}
