/*
 * Shared helpers for the launcher. They produce lowercase hex SHA-256 digests of strings and
 * files, and turn a relative game path into one Windows accepts, kept under a root with no links
 * on the way. They also give each install a key and an exclusive lock file in the user's local
 * state folder. The rest are atomic JSON saves and an HTTP client that never follows redirects.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Nova;

public static class Local
{
    public static string StateDir => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "DraveLor", "MineNia");

    public static string Hex(byte[] bytes) =>
        Convert.ToHexString(bytes).ToLowerInvariant();

    public static string Digest(string s) => Hex(SHA256.HashData(Encoding.UTF8.GetBytes(s)));

    public static async Task<string> FileHash(string path)
    {
        using var file = File.OpenRead(path);
        return Hex(await SHA256.HashDataAsync(file));
    }

    public static string Relative(string path)
    {
        var parts = path.Replace('\\', '/').Split('/');
        // Empty segments fail, so doubled, leading or trailing slashes are rejected, as are dot
        // segments, trailing dots or spaces, control and reserved characters and device names such
        // as "aux.txt"; "a\\b" returns "a/b".
        if (parts.Any(p => string.IsNullOrWhiteSpace(p) || p is "." or ".." ||
            p.EndsWith('.') || p.EndsWith(' ') ||
            p.Any(c => c < 32 || "<>:\"|?*".Contains(c)) ||
            Regex.IsMatch(p, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\.|$)", RegexOptions.IgnoreCase)))
            throw new InvalidDataException("Unsafe game file path.");
        return string.Join('/', parts);
    }

    public static string Under(string root, string relative)
    {
        // Missing paths pass, so a file that is not yet created can still be returned as a target.
        static void Check(string path)
        {
            try
            {
                if (File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
                    throw new InvalidDataException("Linked game paths are unsupported.");
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
        var current = Path.GetFullPath(root);
        // Every ancestor of the root up to the drive is checked too, so a link anywhere above the
        // install also fails.
        for (var volume = new DirectoryInfo(current); volume is not null; volume = volume.Parent)
            Check(volume.FullName);
        // Each segment is checked as it is appended, so a link inside the tree stops the walk
        // before the final path is built.
        foreach (var part in Relative(relative).Split('/'))
        {
            current = Path.Combine(current, part);
            Check(current);
        }
        return current;
    }

    /// <summary>
    /// Trimming the separator and uppercasing make "C:\\Game\\" and "c:\\game" share one key.
    /// </summary>
    internal static string FolderKey(string root) => Digest(
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)).ToUpperInvariant());

    public static FileStream Lease(string root)
    {
        Directory.CreateDirectory(StateDir);
        return new FileStream(Path.Combine(StateDir, FolderKey(root) + ".lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    public static void Save<T>(string path, T value)
    {
        // The unique temporary name keeps concurrent saves to one path from colliding; after a
        // successful move the delete finds nothing to remove.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(value, Deployment.Json));
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            File.Delete(temporary);
        }
    }

    /// <summary>
    /// Redirects are not followed, so responses come only from the requested URL; each request
    /// fails after 18 seconds.
    /// </summary>
    public static HttpClient Http() => new(new HttpClientHandler
        { AllowAutoRedirect = false })
        { Timeout = TimeSpan.FromSeconds(18),
          DefaultRequestHeaders = { { "User-Agent", "DraveLor-MineNia/1.0" } } };
}
