using L2Updater.Core;

namespace L2Updater.Core.Tests;

public class GuardRunnerTests {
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
}
