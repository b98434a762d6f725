/*
 * Fetches announcements from news.json, which is resolved against the text URL. Only when that
 * request returns 404 or 410 does it download the text URL itself and parse the older header
 * format. Both paths return posts sorted newest first.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Globalization;

namespace MineNia;

internal static class NewsFeed
{
    /// <summary>
    /// Matches a date line such as EVENT_DATE=... followed by a bracketed line repeating the same
    /// name in any case; DISCORD has no category of its own and becomes notice.
    /// </summary>
    private static readonly Regex LegacyHeader = new(
        @"^(EVENT|UPDATE|NOTICE|MAINTENANCE|DISCORD)_DATE=([^\n]+)\n\[\1\][ \t]*$",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);

    public static async Task<IReadOnlyList<Announcement>> Read(HttpClient http, Uri textUrl)
    {
        using var response = await http.GetAsync(new Uri(textUrl, "news.json"));
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
            return ParseLegacy(await http.GetStringAsync(textUrl));
        response.EnsureSuccessStatusCode();

        using var stream = await response.Content.ReadAsStreamAsync();
        var document = await JsonSerializer.DeserializeAsync<Feed>(stream, Nova.Deployment.Json);
        // One bad post rejects the whole feed, and a default PublishedAt means the date was
        // missing.
        if (document is not { Version: 1, Posts: not null } ||
            document.Posts.Any(post => post is null ||
                post.Category is not ("events" or "updates" or "notice" or "maintenance") ||
                string.IsNullOrWhiteSpace(post.Title) || post.Body is null || post.PublishedAt == default))
            throw new InvalidDataException("The announcement feed is invalid.");
        return document.Posts.OrderByDescending(post => post.PublishedAt).ToArray();
    }

    private static IReadOnlyList<Announcement> ParseLegacy(string text)
    {
        // Normalizing line endings lets the \n in the header pattern match text with CRLF line
        // breaks.
        text = text.TrimStart('\uFEFF').ReplaceLineEndings("\n");
        if (string.IsNullOrWhiteSpace(text)) return [];

        var matches = LegacyHeader.Matches(text);
        if (matches.Count == 0) throw new InvalidDataException("Unknown announcement format.");

        var posts = new List<Announcement>(matches.Count);
        for (var i = 0; i < matches.Count; i++)
        {
            var match = matches[i];
            // Each body runs up to the next header, so any text before the first header is
            // ignored.
            var end = i + 1 < matches.Count ? matches[i + 1].Index : text.Length;
            var body = text[(match.Index + match.Length)..end].Trim().Split('\n', 2);
            var category = match.Groups[1].Value.ToUpperInvariant() switch
            {
                "EVENT" => "events",
                "UPDATE" => "updates",
                "MAINTENANCE" => "maintenance",
                _ => "notice",
            };
            // A date without an offset is read as UTC.
            if (body[0].Length == 0 || !DateTimeOffset.TryParse(match.Groups[2].Value, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var published))
                throw new InvalidDataException("A legacy announcement is incomplete.");
            posts.Add(new(category, body[0].Trim(), body.Length == 2 ? body[1].Trim() : "", published));
        }
        return posts.OrderByDescending(post => post.PublishedAt).ToArray();
    }

    private sealed record Feed(int Version, Announcement[] Posts);
}
