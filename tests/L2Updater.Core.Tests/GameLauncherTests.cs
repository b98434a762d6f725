/*
 * Tests GameLauncher.BuildStartInfo, which resolves a client's exe under the game folder or
 * refuses it, and IsUnderProgramFiles' folder matching. The Client helper fills every ClientInfo
 * field with fixed values except the exe and guard.
 */
using System.Diagnostics;
using L2Updater.Core;

namespace L2Updater.Core.Tests;

public class GameLauncherTests {
    private static ClientInfo Client(string exe, string? guard = null) =>
        new("main", new Dictionary<string, string> { ["en"] = "Main" }, exe, "-lang en", "https://u.example/f.json",
            ["https://m.example/"], [], guard);

    [Fact]
    public void Starts_the_game_in_its_folder_with_its_arguments() {
        using var game = new TempFolder();
        string exe = game.Write("system/l2.exe", "x");

        // The exe is resolved to a full path inside the game folder, run from its own folder with
        // the client's arguments and no shell.
        ProcessStartInfo info = GameLauncher.BuildStartInfo(Client("system/l2.exe"), game.Path);

        Assert.Equal(exe, info.FileName);
        Assert.Equal(Path.GetDirectoryName(exe), info.WorkingDirectory);
        Assert.Equal("-lang en", info.Arguments);
        Assert.False(info.UseShellExecute);
    }

    [Fact]
    public void Refuses_a_missing_or_unsafe_exe() {
        using var game = new TempFolder();
        // A missing exe throws UpdateException; a path climbing out with ".." throws
        // UnsafePathException.
        Assert.Throws<UpdateException>(() => GameLauncher.BuildStartInfo(Client("system/l2.exe"), game.Path));
        Assert.Throws<UnsafePathException>(() => GameLauncher.BuildStartInfo(Client("../l2.exe"), game.Path));
    }

    [Theory]
    [InlineData("/opt/Program Files", true)]
    [InlineData("/opt/program files/Game", true)]
    [InlineData("/opt/Program Files2/Game", false)]
    [InlineData("/home/me/Game", false)]
    public void Knows_program_files_folders(string folder, bool expected) {
        // Matching ignores case and stops at folder boundaries, so "Program Files2" is not under
        // "Program Files"; the empty root matches nothing, or "/home/me/Game" would pass.
        Assert.Equal(expected, GameLauncher.IsUnderProgramFiles(folder, ["", "/opt/Program Files/", "/srv/x"]));
    }
}
