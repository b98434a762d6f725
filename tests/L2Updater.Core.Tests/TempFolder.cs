/*
 * Gives each test its own uniquely named folder under the temp path and writes text files into it,
 * creating parent folders first. The folder is deleted on dispose.
 */
namespace L2Updater.Core.Tests;

/// <summary>A fresh folder under the temp path, removed on dispose.</summary>
public sealed class TempFolder : IDisposable {
    public string Path { get; } = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "l2u-" + Guid.NewGuid().ToString("N"))).FullName;

    public string Write(string relativePath, string content) {
        string full = System.IO.Path.Combine(Path, relativePath);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllText(full, content);
        return full;
    }

    public void Dispose() {
        // Only IOException is swallowed, so a file still held open does not fail the test during
        // cleanup.
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}
