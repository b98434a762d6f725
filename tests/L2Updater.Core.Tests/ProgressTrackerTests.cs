/*
 * Checks ProgressTracker against a ManualClock, so speed and time left come from exactly known
 * elapsed time, and checks byte formatting in 1024-based units.
 */
using L2Updater.Core;

namespace L2Updater.Core.Tests;

public class ProgressTrackerTests {
    [Fact]
    public void Measures_speed_and_time_left_from_the_first_report() {
        var clock = new ManualClock();
        var tracker = new ProgressTracker(clock);

        tracker.Report(1000, 11_000);
        Assert.Equal((9, 0d, (TimeSpan?)null), (tracker.Percent, tracker.BytesPerSecond, tracker.Remaining));

        clock.Advance(TimeSpan.FromSeconds(2));
        tracker.Report(3000, 11_000);
        // From 1000 to 3000 bytes in 2 s gives 1000 B/s; 8000 bytes remain, so 8 s; 3000 of 11000
        // is 27.3, shown as 27.
        Assert.Equal((27, 1000d, (TimeSpan?)TimeSpan.FromSeconds(8)), (tracker.Percent, tracker.BytesPerSecond, tracker.Remaining));
    }

    [Theory]
    [InlineData(0, "0 B")]
    [InlineData(1536, "1.5 KB")]
    [InlineData(5L * 1024 * 1024, "5.0 MB")]
    public void Formats_bytes(long bytes, string text) {
        Assert.Equal(text, ProgressTracker.FormatBytes(bytes));
    }
}
