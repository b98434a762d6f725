/*
 * Checks that PathGuard accepts only plain relative paths made of forward-slash segments, and that
 * Resolve joins such a path under a root or throws UnsafePathException. The table covers absolute,
 * dotted, empty-segment, backslash, drive, stream, trailing-dot, trailing-space, reserved-name and
 * control-character cases.
 */
using L2Updater.Core;

namespace L2Updater.Core.Tests;

public class PathGuardTests {
    /// <summary>
    /// NUL and Com1 are refused even inside a folder or with an extension, while com0.dat is
    /// accepted.
    /// </summary>
    [Theory]
    [InlineData("system/l2.exe", true)]
    [InlineData("a b/c#.dat", true)]
    [InlineData("", false)]
    [InlineData("/etc/passwd", false)]
    [InlineData("a/../b", false)]
    [InlineData("./a", false)]
    [InlineData("a//b", false)]
    [InlineData("a/", false)]
    [InlineData("a\\b", false)]
    [InlineData("C:/x", false)]
    [InlineData("file.txt:stream", false)]
    [InlineData("dir./x", false)]
    [InlineData("x ", false)]
    [InlineData("LINEAGEII/NUL", false)]
    [InlineData("Com1.dat", false)]
    [InlineData("com0.dat", true)]
    [InlineData("a?b", false)]
    [InlineData("tab\there", false)]
    public void Checks_relative_paths(string path, bool valid) {
        Assert.Equal(valid, PathGuard.IsValidRelativePath(path));
    }

    [Fact]
    public void Resolves_under_the_root_only() {
        string root = Path.Combine(Path.GetTempPath(), "game");

        // A trailing separator on the root does not change the joined result.
        Assert.Equal(Path.Combine(root, "system", "l2.exe"), PathGuard.Resolve(root + Path.DirectorySeparatorChar, "system/l2.exe"));
        Assert.Throws<UnsafePathException>(() => PathGuard.Resolve(root, "../gameOld/x"));
        // A single segment of MaxFullPath characters, joined under the root, is refused.
        Assert.Throws<UnsafePathException>(() => PathGuard.Resolve(root, new string('a', PathGuard.MaxFullPath)));
    }
}
