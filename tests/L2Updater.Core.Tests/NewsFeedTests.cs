/*
 * Tests NewsFeed's parsing of news and server-status JSON: which items are kept, how their fields
 * are cleaned, and that broken or oversized input gives an empty list instead of an error.
 */
using System.Text;
using L2Updater.Core;

namespace L2Updater.Core.Tests;

public class NewsFeedTests {
    private static byte[] Bytes(string json) => Encoding.UTF8.GetBytes(json);

    [Fact]
    public void Parses_news_keeping_only_safe_parts() {
        // The title is trimmed and loses U+202E and the newline; 30 February and "2026-1-5" give a
        // null date; a javascript URL gives a null URL; the whitespace-only title drops its item,
        // leaving 3.
        var news = NewsFeed.ParseNews(Bytes("""
            {"items":[
              {"date":"2026-02-03","title":"  Patch\u202E notes\n","url":"https://site.example/p"},
              {"date":"2026-02-30","title":"Bad date","url":"javascript:alert(1)"},
              {"title":"   "},
              {"date":"2026-1-5","title":"No url"}]}
            """));

        Assert.Equal(3, news.Count);
        Assert.Equal("2026-02-03  Patch notes", $"{news[0].Date:yyyy-MM-dd}  {news[0].Title}");
        Assert.Equal("https://site.example/p", news[0].Url);
        Assert.Null(news[1].Date);
        Assert.Null(news[1].Url);
        Assert.Null(news[2].Date);
    }

    [Theory]
    [InlineData("")]
    [InlineData("not json")]
    [InlineData("[]")]
    [InlineData("{\"items\":{}}")]
    public void Broken_feeds_are_empty(string json) {
        // Empty text, non-JSON, a top-level array, and items given as an object all give empty
        // lists from both parsers.
        Assert.Empty(NewsFeed.ParseNews(Bytes(json)));
        Assert.Empty(NewsFeed.ParseStatus(Bytes(json)));
    }

    [Fact]
    public void Caps_the_feed() {
        string items = string.Join(",", Enumerable.Range(0, 30).Select(i => $"{{\"title\":\"n{i}\"}}"));
        // 30 items are cut to MaxItems, and input one byte over MaxBytes is empty however it
        // parses.
        Assert.Equal(NewsFeed.MaxItems, NewsFeed.ParseNews(Bytes($"{{\"items\":[{items}]}}")).Count);
        Assert.Empty(NewsFeed.ParseNews(new byte[NewsFeed.MaxBytes + 1]));
    }

    [Fact]
    public void Parses_server_status() {
        // The first server is kept as is; the second keeps a null id, and a string "true" reads as
        // offline and -3 players as unknown; the third, lacking a name, is dropped.
        var servers = NewsFeed.ParseStatus(Bytes("""
            {"servers":[
              {"id":"1","name":"Bartz","online":true,"players":17},
              {"name":"Sieghardt","online":"true","players":-3},
              {"id":"3","online":true}]}
            """));

        Assert.Equal(2, servers.Count);
        Assert.Equal(new ServerStatus("1", "Bartz", true, 17), servers[0]);
        Assert.Equal(new ServerStatus(null!, "Sieghardt", false, null), servers[1]);
    }
}
