using System.Globalization;
using System.Text;
using System.Text.Json;

namespace L2Updater.Core;

/// <summary>
/// One news entry. Strings are untrusted — always rendered as text, and
/// dates are parsed rather than displayed raw.
/// </summary>
/// <param name="Date">Parsed from "yyyy-MM-dd"; null when absent/malformed.</param>
/// <param name="Title">Cleaned single-line text, length-limited.</param>
/// <param name="Url">https URL, or null when absent/unsafe.</param>
public sealed record NewsItem(DateOnly? Date, string Title, string? Url);

/// <summary>
/// Parsing + sanitizing for the two community feeds:
/// <c>news.json</c> and <c>status.json</c>. Both are
/// unauthenticated — lightweight hygiene only, never trusted.
/// </summary>
public static class NewsFeed
{
    /// <summary>
    /// The size cap is checked before JsonDocument.Parse, so an oversized feed costs no parsing;
    /// both ParseNews and ParseStatus share it.
    /// </summary>
    public const int MaxBytes = 262_144; // 256 KB before we even try to parse
    /// <summary>
    /// Caps the entries kept from either feed; items skipped as invalid do not count toward it.
    /// </summary>
    public const int MaxItems = 20;

    /// <summary>
    /// Parses news.json into sanitized items (shape:
    /// {"items":[{"date":"YYYY-MM-DD","title":"…","url":"https://…"}]}).
    /// Tolerant of a missing/malformed file — returns empty, never throws.
    /// </summary>
    public static IReadOnlyList<NewsItem> ParseNews(byte[] json)
    {
        if (json == null || json.Length == 0 || json.Length > MaxBytes)
            return Array.Empty<NewsItem>();
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                !doc.RootElement.TryGetProperty("items", out JsonElement items) ||
                items.ValueKind != JsonValueKind.Array)
                return Array.Empty<NewsItem>();

            List<NewsItem> result = new();
            foreach (JsonElement item in items.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                    continue;
                if (!item.TryGetProperty("title", out JsonElement t) ||
                    t.ValueKind != JsonValueKind.String)
                    continue;
                // Clean runs before the emptiness check, so a title made only of whitespace or
                // control characters counts as missing and the entry is dropped.
                string title = Clean(t.GetString(), 200);
                if (title.Length == 0)
                    continue; // title is the one required field

                DateOnly? date = null;
                // Only an exact "yyyy-MM-dd" string is accepted; "2024-1-5", a number, or an
                // invalid day such as "2024-02-30" leaves the date null but keeps the entry.
                if (item.TryGetProperty("date", out JsonElement d) &&
                    d.ValueKind == JsonValueKind.String &&
                    DateOnly.TryParseExact(
                        d.GetString(),
                        "yyyy-MM-dd",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out DateOnly parsed))
                {
                    date = parsed;
                }

                string? url = null;
                if (item.TryGetProperty("url", out JsonElement u) &&
                    u.ValueKind == JsonValueKind.String)
                {
                    string raw = u.GetString()!;
                    // Uri.TryCreate with UriKind.Absolute rejects relative links, and the scheme
                    // check drops http, javascript: and file: links; the raw string is stored as
                    // given, not the normalized Uri.
                    if (!string.IsNullOrEmpty(raw) &&
                        Uri.TryCreate(raw, UriKind.Absolute, out Uri? uri) &&
                        string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase))
                    {
                        url = raw; // https only — never store a javascript:/file: link
                    }
                }

                result.Add(new NewsItem(date, title, url));
                // Checked after adding, so at most MaxItems entries are returned even when the
                // array is longer.
                if (result.Count >= MaxItems)
                    break;
            }
            return result;
        }
        catch
        {
            return Array.Empty<NewsItem>();
        }
    }

    /// <summary>
    /// Parses status.json into per-server statuses (shape:
    /// {"servers":[{"id":"1","name":"Bartz","online":true,"players":17}]}).
    /// Entries without a name are skipped; an absent id becomes null.
    /// A missing or malformed file degrades cleanly to "no status".
    /// </summary>
    public static IReadOnlyList<ServerStatus> ParseStatus(byte[] json)
    {
        if (json == null || json.Length == 0 || json.Length > MaxBytes)
            return Array.Empty<ServerStatus>();
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                !doc.RootElement.TryGetProperty("servers", out JsonElement servers) ||
                servers.ValueKind != JsonValueKind.Array)
                return Array.Empty<ServerStatus>();

            List<ServerStatus> result = new();
            foreach (JsonElement s in servers.EnumerateArray())
            {
                if (s.ValueKind != JsonValueKind.Object)
                    continue;
                if (!s.TryGetProperty("name", out JsonElement n) ||
                    n.ValueKind != JsonValueKind.String)
                    continue;
                string name = Clean(n.GetString(), 64);
                if (name.Length == 0)
                    continue;

                bool online = false;
                // A missing or non-boolean "online" value (for example the string "true") counts
                // as offline.
                if (s.TryGetProperty("online", out JsonElement o))
                {
                    if (o.ValueKind == JsonValueKind.True || o.ValueKind == JsonValueKind.False)
                        online = o.GetBoolean();
                }

                int? players = null;
                // TryGetInt32 fails for fractions and values beyond int range, and negative counts
                // are rejected, so any of these leaves the count unknown instead of zero.
                if (s.TryGetProperty("players", out JsonElement p) &&
                    p.ValueKind == JsonValueKind.Number &&
                    p.TryGetInt32(out int count) &&
                    count >= 0)
                {
                    players = count;
                }

                string? id = null;
                if (s.TryGetProperty("id", out JsonElement i) &&
                    i.ValueKind == JsonValueKind.String)
                {
                    // An id that cleans to empty is treated the same as an absent one.
                    string rawId = Clean(i.GetString(), 32);
                    if (rawId.Length > 0)
                        id = rawId;
                }

                result.Add(new ServerStatus(id, name, online, players));
                if (result.Count >= MaxItems)
                    break;
            }
            return result;
        }
        catch
        {
            return Array.Empty<ServerStatus>();
        }
    }

    /// <summary>
    /// Strips control/format characters (C0, C1, bidi overrides,
    /// zero-width), collapses whitespace to single spaces, trims, and
    /// caps the length. Pure text — defense in depth against a
    /// compromised feed.
    /// </summary>
    public static string Clean(string? text, int maxLength)
    {
        if (string.IsNullOrEmpty(text) || maxLength <= 0)
            return "";
        StringBuilder sb = new(text.Length);
        // Starting as if a space was just written drops leading whitespace without a separate
        // trim.
        bool lastWasSpace = true; // swallow leading whitespace
        foreach (char ch in text)
        {
            // Format characters such as zero-width and bidi overrides become a space, not nothing,
            // so they still separate words; runs collapse to one space.
            if (char.IsWhiteSpace(ch) || char.IsControl(ch) ||
                char.GetUnicodeCategory(ch) == UnicodeCategory.Format)
            {
                if (!lastWasSpace)
                {
                    sb.Append(' ');
                    lastWasSpace = true;
                }
                continue;
            }
            sb.Append(ch);
            lastWasSpace = false;
        }
        // trim trailing space
        while (sb.Length > 0 && sb[sb.Length - 1] == ' ')
            sb.Length--;
        // Truncation can leave a trailing space at the cut, so it is trimmed again; the result may
        // therefore be shorter than maxLength. The cut counts UTF-16 units and can split a
        // surrogate pair.
        if (sb.Length > maxLength)
        {
            sb.Length = maxLength;
            while (sb.Length > 0 && sb[sb.Length - 1] == ' ')
                sb.Length--;
        }
        return sb.ToString();
    }
}
