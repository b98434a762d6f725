/*
 * Loads the launcher's deployment settings as JSON, either from a file beside the executable or
 * from a resource embedded in the assembly. Both paths go through one validator, so callers always
 * get either a checked record or an InvalidDataException. The validator requires every endpoint to
 * be absolute HTTPS without user info, and the protected file list to name the play executable.
 */
using System.IO;
using System.Text.Json;

namespace Nova;

public sealed record Deployment(string ServerName, Uri SessionUrl, Uri HeartbeatUrl,
    Uri ManifestUrl, Uri NewsUrl, string PlayExecutable, string[] ProtectedFiles,
    string[] IgnorePaths, Uri WeatherUrl)
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching; Local.Save reuses these
    /// options, so saved state follows the same format.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
        { WriteIndented = true };

    public static Deployment Load()
    {
        using var stream = File.OpenRead(Path.Combine(AppContext.BaseDirectory,
            "nova-deployment.json"));
        return Read(stream);
    }

    public static Deployment LoadPublic()
    {
        using var stream = typeof(Deployment).Assembly.GetManifestResourceStream(
            "nova-deployment.json") ?? throw new InvalidDataException(
            "The official Nova deployment settings are missing.");
        return Read(stream);
    }

    /// <summary>
    /// The built-in deployment, or false when it is missing or invalid; never throws for either.
    /// </summary>
    public static bool TryDefault(out Deployment deployment)
    {
        try { deployment = LoadPublic(); return true; }
        catch (Exception e) when (e is InvalidDataException or JsonException or ArgumentException or NotSupportedException)
        { deployment = null!; return false; }
    }

    private static Deployment Read(Stream stream)
    {
        var value = JsonSerializer.Deserialize<Deployment>(stream, Json)
            ?? throw new InvalidDataException("Missing deployment settings.");
        foreach (var endpoint in new[] { value.SessionUrl, value.HeartbeatUrl,
            value.ManifestUrl, value.NewsUrl, value.WeatherUrl })
        {
            // A missing endpoint deserializes as null and is rejected here, as are relative URLs
            // and ones carrying credentials.
            if (endpoint is null || !endpoint.IsAbsoluteUri ||
                endpoint.Scheme != Uri.UriSchemeHttps || endpoint.UserInfo != "")
                throw new InvalidDataException("Deployment endpoints require HTTPS.");
        }
        // A null or empty list fails the first test; the match ignores case, so "Play.exe" in the
        // list satisfies "play.exe".
        if (value.ProtectedFiles?.Length is not > 0 || !value.ProtectedFiles.Contains(
            value.PlayExecutable, StringComparer.OrdinalIgnoreCase))
            throw new InvalidDataException(
                "The protected file list must include the game starter.");
        return value;
    }
}
