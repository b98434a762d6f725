/*
 * Tests ManifestParser on a full manifest and on one client's file list, each kept as a valid JSON
 * template whose SHA placeholder becomes a 64-character hash. Each rejecting case makes one text
 * substitution in a valid template and expects ManifestException, so each case pins one rule the
 * parser enforces.
 */
using System.Text;
using L2Updater.Core;

namespace L2Updater.Core.Tests;

public class ManifestParserTests {
    /// <summary>
    /// 64 lowercase hex characters, the shape of a SHA-256.
    /// </summary>
    private const string Sha = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    private const string Manifest = """
        {"format":1,"key_id":"0011223344556677","serial":5,"issued_at":"2026-01-01T00:00:00Z",
         "expires_at":"2027-01-01T00:00:00Z",
         "updater":{"version":"1.2.0","url":"https://u.example/L2Updater.exe","sha256":"SHA","size":10},
         "clients":[{"id":"main","title":{"en":"Main","ru":"Основной"},"exe":"system/l2.exe","args":"-a",
           "files":"https://u.example/main.json","base_urls":["https://m1.example/","https://m2.example/"],
           "servers":["s1"],"guard":"guard/guard.exe","files_sha256":"SHA"}],
         "links":{"site":"https://site.example","forum":"https://forum.example","cabinet":"https://cab.example"},
         "news_url":"https://u.example/news.json","status_url":"https://u.example/status.json"}
        """;

    private const string FileListJson = """
        {"format":1,"key_id":"0011223344556677","client":"main","version":"7",
         "files":[{"path":"system/l2.exe","size":3,"sha256":"SHA"},{"path":"user.ini","size":0,"sha256":"SHA","user":true}],
         "delete":["old.dat"]}
        """;

    /// <summary>
    /// Replaces from with to only when from is non-empty, then swaps every SHA placeholder for the
    /// hash, then encodes as UTF-8.
    /// </summary>
    private static byte[] Bytes(string json, string from = "", string to = "") =>
        Encoding.UTF8.GetBytes((from.Length == 0 ? json : json.Replace(from, to)).Replace("SHA", Sha));

    [Fact]
    public void Parses_a_full_manifest() {
        Manifest manifest = ManifestParser.ParseManifest(Bytes(Manifest));

        Assert.Equal(5, manifest.Serial);
        Assert.Equal(new DateTimeOffset(2027, 1, 1, 0, 0, 0, TimeSpan.Zero), manifest.ExpiresAt);
        Assert.Equal("1.2.0", manifest.Updater!.Version);
        ClientInfo client = Assert.Single(manifest.Clients);
        Assert.Equal(["https://m1.example/", "https://m2.example/"], client.BaseUrls);
        Assert.Equal("guard/guard.exe", client.Guard);
        Assert.Equal(Sha, client.FilesSha256);
        Assert.Equal("https://cab.example", manifest.Links!.Cabinet);
        Assert.Equal("https://u.example/status.json", manifest.StatusUrl);
    }

    /// <summary>
    /// Each pair replaces text in the valid manifest; note that http is refused for file lists,
    /// mirrors and the news feed alike, an explicit null args is refused, and an updater of size 0
    /// is refused.
    /// </summary>
    [Theory]
    [InlineData("\"serial\":5,", "")]                                   // required field missing
    [InlineData("\"format\":1", "\"format\":2")]                        // unknown format
    [InlineData("0011223344556677", "00112233445566AA")]               // key id not lowercase hex
    [InlineData("https://u.example/main.json", "http://u.example/main.json")] // files over http
    [InlineData("\"https://m2.example/\"", "\"http://m2.example/\"")]  // mirror over http
    [InlineData("https://u.example/news.json", "http://u.example/news.json")]
    [InlineData("\"args\":\"-a\"", "\"args\":null")]                    // explicit null
    [InlineData("system/l2.exe", "../l2.exe")]                         // unsafe exe
    [InlineData("guard/guard.exe", "C:/guard.exe")]                    // unsafe guard
    [InlineData("\"id\":\"main\"", "\"id\":\"Main\"")]                 // client id rule
    [InlineData("2027-01-01T00:00:00Z", "soon")]                       // expires_at not a date
    [InlineData("\"size\":10", "\"size\":0")]                          // empty updater
    [InlineData("{\"format\"", "[{\"format\"")]                        // not JSON
    public void Rejects_a_bad_manifest(string from, string to) {
        Assert.Throws<ManifestException>(() => ManifestParser.ParseManifest(Bytes(Manifest, from, to)));
    }

    [Fact]
    public void Rejects_duplicate_client_ids() {
        // Cuts out the client object from its opening "{\"id\"" through the brace before "}],",
        // then appends a copy of it so the clients array holds the same id twice.
        string client = Manifest.Substring(Manifest.IndexOf("{\"id\"", StringComparison.Ordinal));
        client = client.Substring(0, client.IndexOf("}],", StringComparison.Ordinal) + 1);
        Assert.Throws<ManifestException>(() => ManifestParser.ParseManifest(Bytes(Manifest, client + "]", client + "," + client + "]")));
    }

    [Fact]
    public void Parses_a_file_list() {
        FileList list = ManifestParser.ParseFileList(Bytes(FileListJson), "main");

        Assert.Equal("7", list.Version);
        // FileEntry equality compares fields, so this checks path, size, hash and the user flag of
        // both entries.
        Assert.Equal([new FileEntry("system/l2.exe", 3, Sha, false), new FileEntry("user.ini", 0, Sha, true)], list.Files);
        Assert.Equal(["old.dat"], list.Delete);
    }

    /// <summary>
    /// Each pair replaces text in the valid file list: a list for another client, a path
    /// duplicating another ignoring case, "..", a backslash, a path into the updater's own folder
    /// in any case (kept or deleted), a path both kept and deleted, a device name, a non-boolean
    /// user flag, a negative size and an empty version are all refused.
    /// </summary>
    [Theory]
    [InlineData("\"client\":\"main\"", "\"client\":\"other\"")]       // signed for another client
    [InlineData("\"path\":\"user.ini\"", "\"path\":\"SYSTEM/L2.EXE\"")] // duplicate path, other case
    [InlineData("\"path\":\"user.ini\"", "\"path\":\"../user.ini\"")]   // escapes the folder
    [InlineData("\"path\":\"user.ini\"", "\"path\":\"a\\\\b.ini\"")]    // backslash
    [InlineData("\"path\":\"user.ini\"", "\"path\":\".l2updater/hashes.json\"")] // updater's own folder
    [InlineData("\"old.dat\"", "\".L2Updater/tmp\"")]                  // deleting the updater's folder
    [InlineData("\"old.dat\"", "\"user.ini\"")]                        // both kept and deleted
    [InlineData("\"old.dat\"", "\"nul.txt\"")]                         // device name
    [InlineData("\"user\":true", "\"user\":\"yes\"")]
    [InlineData("\"size\":3", "\"size\":-1")]
    [InlineData("\"version\":\"7\"", "\"version\":\"\"")]
    public void Rejects_a_bad_file_list(string from, string to) {
        Assert.Throws<ManifestException>(() => ManifestParser.ParseFileList(Bytes(FileListJson, from, to), "main"));
    }
}
