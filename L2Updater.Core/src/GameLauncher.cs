using System.Diagnostics;

namespace L2Updater.Core;

/// <summary>Starts the game executable declared by the manifest.</summary>
public static class GameLauncher {
    /// <summary>
    /// Builds the start info for the manifest executable: FileName is the full path under
    /// <paramref name="gameRoot"/>, working directory is the exe's directory, and the arguments
    /// are the manifest argument string as is.
    /// </summary>
    /// <param name="client">Parsed manifest.</param>
    /// <param name="gameRoot">Game directory (absolute).</param>
    /// <returns>Process start info for <see cref="Process.Start(ProcessStartInfo)"/>.</returns>
    public static ProcessStartInfo BuildStartInfo(ClientInfo client, string gameRoot) {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(gameRoot);

        // Resolve throws UnsafePathException for a path that would leave gameRoot, before any
        // existence check.
        string exe = PathGuard.Resolve(gameRoot, client.Exe);
        if (!File.Exists(exe)) {
            throw new UpdateException("Game executable not found: " + exe);
        }

        // The fallback is used only when GetDirectoryName returns null, as it does for a root
        // path.
        string workingDirectory = Path.GetDirectoryName(exe) ?? gameRoot;
        return new ProcessStartInfo {
            FileName = exe,
            WorkingDirectory = workingDirectory,
            Arguments = client.Args ?? "",
            UseShellExecute = false
        };
    }

    /// <summary>
    /// True when the install folder is one of the given Program Files folders or lies beneath one of them.
    /// </summary>
    /// <param name="gameFolder">The resolved install directory (absolute).</param>
    /// <param name="programFilesFolders">Program Files root folders to test against (may contain duplicates/empties).</param>
    /// <returns>True for the folder itself or any child of one of the roots (case-insensitive); false otherwise.</returns>
    public static bool IsUnderProgramFiles(string gameFolder, IEnumerable<string> programFilesFolders) {
        if (string.IsNullOrWhiteSpace(gameFolder) || programFilesFolders is null) {
            return false;
        }

        // Trailing separators are trimmed so "C:\Program Files\" and "C:\Program Files" compare
        // equal.
        string folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameFolder));
        foreach (string root in programFilesFolders) {
            if (string.IsNullOrWhiteSpace(root)) {
                continue;
            }

            string normalizedRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
            // The appended separator keeps "C:\Program Files2\Game" from matching the root
            // "C:\Program Files".
            if (folder.Equals(normalizedRoot, StringComparison.OrdinalIgnoreCase)
                || folder.StartsWith(normalizedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) {
                return true;
            }
        }

        return false;
    }
}
