namespace L2Updater.Core;

/// <summary>
/// Guards the only write path the updater has: manifest path → game
/// folder. The manifest is treated as hostile: any path that is not
/// relative, traverses out, or smuggles a drive/ADS/device
/// characteristic aborts the run before a single byte is written.
/// </summary>
public static class PathGuard
{
    /// <summary>
    /// Maximum length, in characters, of the full resolved path
    /// (MAX_PATH = 260). An oversized value aborts cleanly here instead
    /// of half-writing under a path Windows may refuse to create.
    /// </summary>
    public const int MaxFullPath = 260;

    /// <summary>
    /// A syntactically safe relative path: non-empty, not rooted, no
    /// colon (drive/ADS), no NUL/control bytes, no back-slash, no
    /// trailing dot/space segments. Uses '/' as the only separator (how
    /// the manifest format specifies paths).
    /// </summary>
    public static bool IsValidRelativePath(string path)
    {
        // A leading '/' is rejected here because Path.Combine would otherwise let a rooted path
        // replace the game root.
        if (string.IsNullOrEmpty(path) || path[0] == '/')
            return false;
        foreach (char ch in path)
        {
            // The colon check also covers drive letters and alternate data streams; backslash is
            // rejected because '/' is the only accepted separator.
            if (ch < 0x20 || ch == '\\' || ch == ':' || ch == '<' || ch == '>' ||
                ch == '"' || ch == '|' || ch == '?' || ch == '*')
            {
                return false;
            }
        }
        foreach (string segment in path.Split('/'))
        {
            // Empty segments reject "a//b", a trailing '/' and a leading "./" as well as "..".
            if (segment.Length == 0 || segment == "." || segment == "..")
                return false;
            if (segment.EndsWith('.') || segment.EndsWith(' '))
                return false; // Windows trims these silently — aliasing hazard
            if (IsReservedName(segment))
                return false;
        }
        return true;
    }

    // CON/PRN/AUX/NUL and COM1-9/LPT1-9 are Win32 device names that still
    // resolve even inside a normal-looking path segment (e.g. LINEAGEI/NUL).
    // Writing to such a path hits the device instead of a file, which is a
    // real hostile-manifest vector. Rejected case-insensitively, with or
    // without an extension ("CON.txt" is still the device — the device
    // lookup ignores everything after the first dot).
    private static bool IsReservedName(string segment)
    {
        int dot = segment.IndexOf('.');
        // Only the part before the first dot is compared, so "nul.txt" and "Com1.dat" are both
        // rejected.
        string upper = (dot < 0 ? segment : segment[..dot]).ToUpperInvariant();
        if (upper is "CON" or "PRN" or "AUX" or "NUL")
            return true;
        return upper.Length == 4 &&
               (upper.StartsWith("COM", StringComparison.Ordinal) || upper.StartsWith("LPT", StringComparison.Ordinal)) &&
               upper[3] >= '1' && upper[3] <= '9';
    }

    /// <summary>
    /// The guarded write path: resolves <paramref name="relativePath"/>
    /// against <paramref name="gameRoot"/>, but only returns it if the
    /// result is still under the root after normalization (catches
    /// anything <see cref="IsValidRelativePath"/> missed) and within
    /// <see cref="MaxFullPath"/>.
    /// </summary>
    public static string Resolve(string gameRoot, string relativePath)
    {
        if (!IsValidRelativePath(relativePath))
            throw new UnsafePathException("Invalid path: " + relativePath);
        // Trimming the separator lets the prefix test below append exactly one, so "C:\Game\" and
        // "C:\Game" compare the same.
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameRoot));
        string full = Path.GetFullPath(Path.Combine(root, relativePath));
        StringComparison comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        // Requiring the separator after the root rejects sibling folders that share its prefix,
        // such as "C:\GameOld" for root "C:\Game"; the root itself never matches.
        if (!full.StartsWith(root + Path.DirectorySeparatorChar, comparison))
            throw new UnsafePathException("Path is outside the game folder: " + relativePath);
        // The limit applies to the full resolved path, so a deep game root leaves less room for
        // manifest paths.
        if (full.Length > MaxFullPath)
            throw new UnsafePathException("Path is too long: " + relativePath);
        return full;
    }
}
