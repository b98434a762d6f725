/*
 * Keeps the updater's settings as key=value text lines. ChooseFolder picks where the file lives,
 * Load builds a fresh instance from it, and Save writes the current values back. Keys are matched
 * without regard to case, and when a key appears twice the later line wins. Save always writes
 * LastSerial, writes the other scalars only when they are non-null, and writes one GameFolder.<id>
 * line per client.
 */
using System.Globalization;

namespace L2Updater.App;

/// <summary>
/// The updater's own settings, kept in updater.ini as plain key=value lines. A missing file,
/// an unreadable file or a line that does not parse leaves the defaults in place.
/// </summary>
internal sealed class UpdaterSettings
{
    private const string GameFolderPrefix = "GameFolder.";

    public string? Language { get; set; }
    public string? ManifestUrl { get; set; }
    public long LastSerial { get; set; }
    public string? LastClient { get; set; }

    /// <summary>
    /// Game folder per client id.
    /// </summary>
    public Dictionary<string, string> GameFolders { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// The folder that holds updater.ini: the program's own folder when it may write there,
    /// else a folder of its own under application data.
    /// </summary>
    public static string ChooseFolder(string appDirectory, string appDataDirectory)
    {
        try
        {
            // The random name keeps the probe clear of any existing updater.ini and of other
            // running copies. Creating and then deleting an empty file proves that the folder can
            // be written.
            string probe = Path.Combine(appDirectory, "updater.ini." + Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllBytes(probe, Array.Empty<byte>());
            File.Delete(probe);
            return appDirectory;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors fall back to this folder. CreateDirectory does nothing
            // when the folder already exists.
            string own = Path.Combine(appDataDirectory, "L2Updater");
            Directory.CreateDirectory(own);
            return own;
        }
    }

    public static UpdaterSettings Load(string file)
    {
        UpdaterSettings settings = new();
        string[] lines;
        try
        {
            lines = File.ReadAllLines(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return settings;
        }
        foreach (string line in lines)
        {
            int eq = line.IndexOf('=');
            // A result of -1 means the line has no '=', and 0 means its key is empty, so a line
            // like "=x" is skipped.
            if (eq <= 0)
            {
                continue;
            }
            string key = line.Substring(0, eq).Trim();
            string value = line.Substring(eq + 1).Trim();
            // An empty value leaves the default in place, so "Language=" keeps Language null.
            if (value.Length == 0)
            {
                continue;
            }
            // The length check skips a bare "GameFolder." key. The client id keeps its case, so
            // "gamefolder.abc=D:\L2" sets GameFolders["abc"].
            if (key.StartsWith(GameFolderPrefix, StringComparison.OrdinalIgnoreCase) && key.Length > GameFolderPrefix.Length)
            {
                settings.GameFolders[key.Substring(GameFolderPrefix.Length)] = value;
            }
            else if (key.Equals(nameof(Language), StringComparison.OrdinalIgnoreCase))
            {
                settings.Language = value;
            }
            else if (key.Equals(nameof(ManifestUrl), StringComparison.OrdinalIgnoreCase))
            {
                settings.ManifestUrl = value;
            }
            else if (key.Equals(nameof(LastSerial), StringComparison.OrdinalIgnoreCase)
                && long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out long serial))
            {
                // NumberStyles.None accepts digits only, so "-5" or "+5" fails TryParse, matches
                // no later branch, and LastSerial stays 0.
                settings.LastSerial = serial;
            }
            else if (key.Equals(nameof(LastClient), StringComparison.OrdinalIgnoreCase))
            {
                settings.LastClient = value;
            }
        }
        return settings;
    }

    public void Save(string file)
    {
        List<string> lines = new();
        if (Language is not null)
        {
            lines.Add(nameof(Language) + "=" + Language);
        }
        if (ManifestUrl is not null)
        {
            lines.Add(nameof(ManifestUrl) + "=" + ManifestUrl);
        }
        // Invariant formatting matches the invariant parse in Load, so the value reads back the
        // same.
        lines.Add(nameof(LastSerial) + "=" + LastSerial.ToString(CultureInfo.InvariantCulture));
        if (LastClient is not null)
        {
            lines.Add(nameof(LastClient) + "=" + LastClient);
        }
        foreach (KeyValuePair<string, string> folder in GameFolders)
        {
            lines.Add(GameFolderPrefix + folder.Key + "=" + folder.Value);
        }
        File.WriteAllLines(file, lines);
    }
}
