/*
 * Turns raw manifest.json bytes and a per-client file-list's bytes into Manifest and FileList
 * records, throwing a ManifestException from Fail at the first problem found. Both public entry
 * points go through ParseObject, then read the shared format and key_id fields, then walk the
 * remaining fields with Required, Optional and typed readers built on top of them: ReadString uses
 * Required, and ReadHttps, ReadSha256 and ReadKeyId use ReadString. Unknown fields are ignored
 * because fields are only ever looked up by name. Absent optional fields get defaults, but an
 * explicit JSON null is rejected. ParseFileList takes the client id the caller expects, so a list
 * written for one client is refused when requested for another.
 */
using System.Text.Json;

namespace L2Updater.Core;

/// <summary>
/// Парсер manifest.json и file-list. Строгий: незнакомые поля прощаются,
/// отсутствующие и ложные — нет. Любой сбой — ManifestException.
/// </summary>
public static class ManifestParser
{
    /// <summary>Разбирает manifest.json.</summary>
    public static Manifest ParseManifest(byte[] json)
    {
        // The document is disposed on return, so every value put into the result is copied out as
        // a string, number or list first; no JsonElement outlives this method.
        using var doc = ParseObject(json);
        var root = doc.RootElement;

        var format = ReadFormat(root);
        var keyId = ReadKeyId(root);
        var serial = ReadLong(root, "serial", min: 0);

        var issuedAtElement = Required(root, "issued_at");
        // The kind check must come first, because TryGetDateTimeOffset throws
        // InvalidOperationException instead of returning false on a non-string element such as a
        // number.
        if (issuedAtElement.ValueKind != JsonValueKind.String || !issuedAtElement.TryGetDateTimeOffset(out var issuedAt))
        {
            throw Fail("issued_at must be an ISO 8601 date");
        }

        UpdaterInfo? updater = null;
        if (Optional(root, "updater", out var u))
        {
            updater = ReadUpdater(u);
        }

        var clientsElement = Required(root, "clients");
        // An empty array is refused here, so a returned Manifest always has at least one client.
        if (clientsElement.ValueKind != JsonValueKind.Array || clientsElement.GetArrayLength() == 0)
        {
            throw Fail("clients must be a non-empty array");
        }

        var clients = new List<ClientInfo>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in clientsElement.EnumerateArray())
        {
            var client = ReadClient(item);
            // The comparison is ordinal, which is enough because IsClientId already limits ids to
            // lowercase ASCII. Client order from the JSON is kept.
            if (!ids.Add(client.Id))
            {
                throw Fail("duplicate client id: " + client.Id);
            }

            clients.Add(client);
        }

        Links? links = null;
        if (Optional(root, "links", out var l))
        {
            if (l.ValueKind != JsonValueKind.Object)
            {
                throw Fail("links must be an object");
            }

            // An empty object {} is accepted and gives Links with all three values null. Each
            // present value must still be an https URL.
            links = new Links(OptionalHttps(l, "site"), OptionalHttps(l, "forum"), OptionalHttps(l, "cabinet"));
        }

        var newsUrl = OptionalHttps(root, "news_url");
        var statusUrl = OptionalHttps(root, "status_url");

        DateTimeOffset? expiresAt = null;
        if (Optional(root, "expires_at", out var e))
        {
            if (e.ValueKind != JsonValueKind.String || !e.TryGetDateTimeOffset(out var date))
            {
                throw Fail("expires_at must be an ISO 8601 date");
            }

            expiresAt = date;
        }

        return new Manifest(format, keyId, serial, issuedAt, updater, clients, links, newsUrl, statusUrl, expiresAt);
    }

    private static UpdaterInfo ReadUpdater(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            throw Fail("updater must be an object");
        }

        var version = ReadString(element, "version");
        if (version.Length == 0)
        {
            throw Fail("updater.version must not be empty");
        }

        var url = ReadHttps(element, "url");
        var sha = ReadSha256(element);
        var size = ReadLong(element, "size", min: 1);
        return new UpdaterInfo(version, url, sha, size);
    }

    private static ClientInfo ReadClient(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            throw Fail("client must be an object");
        }

        var id = ReadString(element, "id");
        if (!IsClientId(id))
        {
            throw Fail("client id must match [a-z0-9_]{1,32}");
        }

        var titleElement = Required(element, "title");
        if (titleElement.ValueKind != JsonValueKind.Object)
        {
            throw Fail("client title must be an object");
        }

        var title = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in titleElement.EnumerateObject())
        {
            if (pair.Value.ValueKind != JsonValueKind.String)
            {
                throw Fail("client title values must be strings");
            }

            // If the JSON object repeats a language key, the indexer keeps the last value rather
            // than failing.
            title[pair.Name] = pair.Value.GetString()!;
        }

        // The check is ordinal, so a key of "EN" alone does not satisfy it.
        if (!title.ContainsKey("en"))
        {
            throw Fail("client title must have \"en\"");
        }

        var exe = ReadString(element, "exe");
        if (!PathGuard.IsValidRelativePath(exe))
        {
            throw Fail("client exe is not a valid relative path");
        }

        // When args is absent the result holds an empty string, not null.
        var args = "";
        if (Optional(element, "args", out var a))
        {
            if (a.ValueKind != JsonValueKind.String)
            {
                throw Fail("client args must be a string");
            }

            args = a.GetString()!;
        }

        var files = ReadHttps(element, "files");

        var baseUrlsElement = Required(element, "base_urls");
        if (baseUrlsElement.ValueKind != JsonValueKind.Array || baseUrlsElement.GetArrayLength() == 0)
        {
            throw Fail("client base_urls must be a non-empty array");
        }

        var baseUrls = new List<string>();
        foreach (var baseUrl in baseUrlsElement.EnumerateArray())
        {
            // Each entry must be a string before GetString is called, because GetString throws on
            // other kinds. Duplicate URLs are not checked.
            if (baseUrl.ValueKind != JsonValueKind.String || !IsHttps(baseUrl.GetString()!))
            {
                throw Fail("client base_urls must be https URLs");
            }

            baseUrls.Add(baseUrl.GetString()!);
        }

        // servers и guard — необязательные поля
        var servers = new List<string>();
        // When servers is absent, or is an empty array, the result gets an empty list. Entries are
        // not checked beyond being strings.
        if (Optional(element, "servers", out var serversElement))
        {
            if (serversElement.ValueKind != JsonValueKind.Array)
            {
                throw Fail("client servers must be an array");
            }

            foreach (var server in serversElement.EnumerateArray())
            {
                if (server.ValueKind != JsonValueKind.String)
                {
                    throw Fail("client servers must be strings");
                }

                servers.Add(server.GetString()!);
            }
        }

        string? guard = null;
        if (Optional(element, "guard", out var guardElement))
        {
            if (guardElement.ValueKind != JsonValueKind.String)
            {
                throw Fail("client guard must be a string");
            }

            guard = guardElement.GetString();
            if (!PathGuard.IsValidRelativePath(guard!))
            {
                throw Fail("client guard is not a valid relative path");
            }
        }

        // files_sha256 — необязательный хеш списка файлов клиента
        string? filesSha256 = null;
        if (Optional(element, "files_sha256", out var filesShaElement))
        {
            // The || short-circuits, so GetString only runs once the element is known to be a
            // string.
            if (filesShaElement.ValueKind != JsonValueKind.String || !IsLowerHex(filesShaElement.GetString()!, 64))
            {
                throw Fail("client files_sha256 must be 64 lowercase hex characters");
            }

            filesSha256 = filesShaElement.GetString();
        }

        return new ClientInfo(id, title, exe, args, files, baseUrls, servers, guard, filesSha256);
    }

    /// <summary>Разбирает файл списка конкретного клиента: files/delete/client/version.</summary>
    public static FileList ParseFileList(byte[] json, string expectedClient)
    {
        using var doc = ParseObject(json);
        var root = doc.RootElement;

        var format = ReadFormat(root);
        var keyId = ReadKeyId(root);
        var client = ReadString(root, "client");
        // The comparison is ordinal and case-sensitive: "main" expected against "Main" in the list
        // fails.
        if (!string.Equals(client, expectedClient, StringComparison.Ordinal))
        {
            throw Fail("file list is for another client");
        }

        var version = ReadString(root, "version");
        if (version.Length == 0)
        {
            throw Fail("version must not be empty");
        }

        var filesElement = Required(root, "files");
        // Unlike clients in the manifest, an empty files array is allowed here.
        if (filesElement.ValueKind != JsonValueKind.Array)
        {
            throw Fail("files must be an array");
        }

        var files = new List<FileEntry>();
        // Paths are compared ignoring case, so "Data/a.bin" and "data/A.bin" count as a duplicate.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in filesElement.EnumerateArray())
        {
            var entry = ReadFileEntry(item);
            if (!seen.Add(entry.Path))
            {
                throw Fail("duplicate path: " + entry.Path);
            }

            files.Add(entry);
        }

        var delete = new List<string>();
        if (Optional(root, "delete", out var deleteElement))
        {
            if (deleteElement.ValueKind != JsonValueKind.Array)
            {
                throw Fail("delete must be an array");
            }

            foreach (var item in deleteElement.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.String)
                {
                    throw Fail("delete entries must be strings");
                }

                var path = item.GetString()!;
                if (!PathGuard.IsValidRelativePath(path))
                {
                    throw Fail("invalid delete path: " + path);
                }

                if (IsServiceFolderPath(path))
                {
                    throw Fail("delete path is in the updater's own folder: " + path);
                }

                // This lookup uses the same case-insensitive set, so "DATA/x" in delete clashes
                // with "data/x" in files. Repeated delete entries are not checked against each
                // other.
                if (seen.Contains(path))
                {
                    throw Fail("path is both in files and delete: " + path);
                }

                delete.Add(path);
            }
        }

        return new FileList(format, keyId, client, version, files, delete);
    }

    // Служебная папка обновлятора — неприкосновенна: ни файлом, ни на удаление.
    private static bool IsServiceFolderPath(string path)
    {
        // Only the first segment before '/' is compared, ignoring case. ".L2Updater/state" gives
        // ".L2Updater" and matches. "data/.l2updater" gives "data" and does not match.
        // ".l2updater2/x" gives ".l2updater2" and does not match.
        var slash = path.IndexOf('/');
        var first = slash < 0 ? path : path[..slash];
        return string.Equals(first, ".l2updater", StringComparison.OrdinalIgnoreCase);
    }

    private static FileEntry ReadFileEntry(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            throw Fail("file entry must be an object");
        }

        var path = ReadString(element, "path");
        if (!PathGuard.IsValidRelativePath(path))
        {
            throw Fail("invalid file path: " + path);
        }

        if (IsServiceFolderPath(path))
        {
            throw Fail("file path is in the updater's own folder: " + path);
        }

        // The minimum is 0, so empty files are allowed here, unlike the updater size, which needs
        // at least 1.
        var size = ReadLong(element, "size", min: 0);
        var sha = ReadSha256(element);

        var user = false;
        if (Optional(element, "user", out var u))
        {
            // Only the JSON literals true and false pass. Strings like "true" or numbers are
            // refused. An absent user field means false.
            if (u.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                throw Fail("user must be true or false");
            }

            user = u.GetBoolean();
        }

        return new FileEntry(path, size, sha, user);
    }

    private static ManifestException Fail(string message) => new ManifestException(message);

    // ----- низкоуровневое чтение ----------------------------------------------

    private static JsonDocument ParseObject(byte[] json)
    {
        if (json is null)
        {
            throw Fail("document is empty");
        }

        JsonDocument doc;
        try
        {
            // Bad input and an empty byte array both end up as a ManifestException here, so
            // callers see only one exception type.
            doc = JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            throw Fail("document is not valid JSON");
        }

        if (doc.RootElement.ValueKind != JsonValueKind.Object)
        {
            // The root kind is checked only after a successful parse. The document must be
            // disposed before throwing, because the caller's using never receives it.
            doc.Dispose();
            throw Fail("document is not a JSON object");
        }

        return doc;
    }

    /// <summary>Обязательное поле: отсутствует — ошибка.</summary>
    private static JsonElement Required(JsonElement obj, string name)
    {
        // A field that is present with a null value is returned here. Typed readers such as
        // ReadString then reject it as the wrong kind.
        if (!obj.TryGetProperty(name, out var value))
        {
            throw Fail("missing field: " + name);
        }

        return value;
    }

    /// <summary>Необязательное поле: отсутствует — false; null — ошибка.</summary>
    private static bool Optional(JsonElement obj, string name, out JsonElement value)
    {
        if (!obj.TryGetProperty(name, out value))
        {
            return false;
        }

        // An explicit null differs from an absent field: absent means use the default, null means
        // fail.
        if (value.ValueKind == JsonValueKind.Null)
        {
            throw Fail("field must not be null: " + name);
        }

        return true;
    }

    private static string ReadString(JsonElement obj, string name)
    {
        var value = Required(obj, name);
        if (value.ValueKind != JsonValueKind.String)
        {
            throw Fail("field must be a string: " + name);
        }

        // The kind was checked to be String, so GetString cannot return null here.
        return value.GetString()!;
    }

    private static long ReadLong(JsonElement obj, string name, long min)
    {
        var value = Required(obj, name);
        // TryGetInt64 fails on fractions such as 1.5 and on values beyond the long range, and both
        // get the same "must be an integer" message. The min argument then sets the lower bound: 0
        // for serial and file sizes, 1 for the updater size.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out var number))
        {
            throw Fail("field must be an integer: " + name);
        }

        if (number < min)
        {
            throw Fail("field is out of range: " + name);
        }

        return number;
    }

    private static int ReadFormat(JsonElement obj)
    {
        var value = Required(obj, "format");
        // Any value other than the integer 1, or a non-number, fails here. This is how a document
        // in an unknown format is refused.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var format) || format != 1)
        {
            throw Fail("format must be 1");
        }

        return format;
    }

    private static string ReadKeyId(JsonElement obj)
    {
        var value = ReadString(obj, "key_id");
        // An exact length of 16 is required, so an empty or uppercase key_id fails.
        if (!IsLowerHex(value, 16))
        {
            throw Fail("key_id must be 16 lowercase hex characters");
        }

        return value;
    }

    private static string ReadSha256(JsonElement obj)
    {
        var value = ReadString(obj, "sha256");
        if (!IsLowerHex(value, 64))
        {
            throw Fail("sha256 must be 64 lowercase hex characters");
        }

        return value;
    }

    private static string ReadHttps(JsonElement obj, string name)
    {
        var value = ReadString(obj, name);
        if (!IsHttps(value))
        {
            throw Fail("field must be an https URL: " + name);
        }

        return value;
    }

    private static string? OptionalHttps(JsonElement obj, string name)
    {
        if (!Optional(obj, name, out var value))
        {
            return null;
        }

        // A present field that is not a string is refused with the same message as a malformed
        // URL.
        if (value.ValueKind != JsonValueKind.String || !IsHttps(value.GetString()!))
        {
            throw Fail("field must be an https URL: " + name);
        }

        return value.GetString();
    }

    private static bool IsHttps(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == "https";

    private static bool IsLowerHex(string value, int length)
    {
        // The length is checked first: with length 64, a 63-character value fails before any
        // character is looked at.
        if (value.Length != length)
        {
            return false;
        }

        foreach (var c in value)
        {
            var digit = c is >= '0' and <= '9';
            var letter = c is >= 'a' and <= 'f';
            // Uppercase A–F is refused, so "ABCD…" fails while "abcd…" passes.
            if (!digit && !letter)
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsClientId(string id)
    {
        // The length bounds 1 and 32 match the pattern in the error message ParseManifest reports.
        if (id.Length is < 1 or > 32)
        {
            return false;
        }

        // ASCII-only: id вроде "ß"/"く" не пройдут.
        foreach (var c in id)
        {
            var letter = c is >= 'a' and <= 'z';
            var digit = c is >= '0' and <= '9';
            if (!letter && !digit && c != '_')
            {
                return false;
            }
        }

        return true;
    }
}
