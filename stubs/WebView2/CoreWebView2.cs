/*
 * Stand-in for the WebView2 renderer (Microsoft.Web.WebView2.Core): the real runtime (Edge,
 * WebView2Loader.dll) can't be had here. Only the members MineNia's Launcher uses. The page is
 * served on a loopback port: each request is mapped back to the address given to Navigate
 * (http://127.0.0.1:port/x.css -> https://host/x.css) and answered by the WebResourceRequested
 * handler when a filter matches. HTML answers get bridge.js, which gives the page
 * window.chrome.webview: postMessage comes back as WebMessageReceived on the window's thread, and
 * PostWebMessageAsJson reaches the page's "message" listeners through an event stream. Document
 * loads raise NavigationStarting, and links or window.open to other places ask NavigationStarting
 * or NewWindowRequested first. The page is shown by Debian's chromium in a fresh profile, whose
 * window is put inside the control's X window with Debian's xdotool (see Embed).
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2WebResourceContext { All, Document, Stylesheet, Image, Media, Font, Script, XmlHttpRequest, Fetch, TextTrack, EventSource, Websocket, Manifest, SignedExchange, Ping, CspViolationReport, Other }

public sealed class CoreWebView2Environment
{
    internal string Browser { get; }
    internal string UserDataFolder { get; }
    CoreWebView2Environment(string browser, string userDataFolder) { Browser = browser; UserDataFolder = userDataFolder; }

    /// <summary>browserExecutableFolder, when given, holds the chromium to run; otherwise chromium from PATH.</summary>
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null) =>
        Task.FromResult(new CoreWebView2Environment(
            browserExecutableFolder is null ? "chromium" : Path.Combine(browserExecutableFolder, "chromium"),
            userDataFolder ?? Path.Combine(Path.GetTempPath(), "WebView2")));

    /// <summary>headers: "Name: value" lines separated by CRLF.</summary>
    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers) =>
        new(content, statusCode, reasonPhrase, headers);
}

public sealed class CoreWebView2WebResourceResponse
{
    internal CoreWebView2WebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers)
    {
        Content = content; StatusCode = statusCode; ReasonPhrase = reasonPhrase; Headers = headers;
    }
    public Stream? Content { get; set; }
    public int StatusCode { get; set; }
    public string ReasonPhrase { get; set; }
    internal string Headers { get; }
}

public sealed class CoreWebView2WebResourceRequest
{
    internal CoreWebView2WebResourceRequest(string uri, string method) { Uri = uri; Method = method; }
    public string Uri { get; set; }
    public string Method { get; set; }
}

public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
{
    internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request, CoreWebView2WebResourceContext context)
    {
        Request = request; ResourceContext = context;
    }
    public CoreWebView2WebResourceRequest Request { get; }
    public CoreWebView2WebResourceContext ResourceContext { get; }
    public CoreWebView2WebResourceResponse? Response { get; set; }
}

public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
    public string Uri { get; }
    public bool Cancel { get; set; }
}

public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;
    public string Uri { get; }
    public bool Handled { get; set; }
}

public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; WebMessageAsJson = json; }
    public string Source { get; }
    public string WebMessageAsJson { get; }

    /// <summary>The message the page posted, when it posted a string; anything else throws ArgumentException.</summary>
    public string TryGetWebMessageAsString()
    {
        using var document = JsonDocument.Parse(WebMessageAsJson);
        return document.RootElement.ValueKind == JsonValueKind.String ? document.RootElement.GetString()!
            : throw new ArgumentException("The web message is not a string.");
    }
}

public sealed class CoreWebView2Settings
{
    public bool AreHostObjectsAllowed { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool IsNonClientRegionSupportEnabled { get; set; }
}

public sealed class CoreWebView2
{
    readonly CoreWebView2Environment environment;
    readonly Control owner;
    /// <summary>The control's X window (under Mono a Control.Handle is one), and chromium's once it is inside.</summary>
    readonly string parent;
    string? window;
    Size size;
    readonly object placing = new();
    readonly HttpListener listener = new();
    readonly string loopback;
    readonly List<(Regex Pattern, CoreWebView2WebResourceContext Context)> filters = new();
    readonly List<BlockingCollection<string>> pages = new();
    string origin = "";
    string? profile;
    Process? browser;

    public CoreWebView2Settings Settings { get; } = new();
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

    internal CoreWebView2(CoreWebView2Environment environment, Control owner)
    {
        this.environment = environment;
        this.owner = owner;
        parent = owner.Handle.ToString();
        size = owner.ClientSize;
        owner.SizeChanged += (_, _) => Fit();
        // A free loopback port: the system picks it for a moment, then the listener takes it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        loopback = "http://127.0.0.1:" + port;
        listener.Prefixes.Add(loopback + "/");
        listener.Start();
        _ = Task.Run(Serve);
    }

    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) =>
        filters.Add((new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase), resourceContext));

    /// <summary>Opens chromium at the loopback address of uri; its load raises NavigationStarting.</summary>
    public void Navigate(string uri)
    {
        var target = new Uri(uri);
        origin = target.GetLeftPart(UriPartial.Authority);
        string page = loopback + target.PathAndQuery;
        if (browser is not null && !browser.HasExited) { Post("{\"navigate\":" + JsonSerializer.Serialize(page) + "}", "navigate"); return; }
        profile = Path.Combine(environment.UserDataFolder, "chromium-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(profile);
        var bounds = owner.RectangleToScreen(owner.ClientRectangle);
        // Chromium's own log (D-Bus and the like) is read and dropped.
        var info = new ProcessStartInfo(environment.Browser) { UseShellExecute = false, RedirectStandardError = true };
        foreach (var argument in new[] {
            "--no-sandbox", "--no-first-run", "--disable-background-networking", "--disable-component-update",
            "--disable-sync", "--disable-gpu", "--test-type", "--user-data-dir=" + profile,
            $"--window-position={bounds.X},{bounds.Y}", $"--window-size={bounds.Width},{bounds.Height}", "--app=" + page })
            info.ArgumentList.Add(argument);
        browser = Process.Start(info)!;
        browser.ErrorDataReceived += static (_, _) => { };
        browser.BeginErrorReadLine();
        var started = browser;
        _ = Task.Run(() => Embed(started));
    }

    /// <summary>
    /// Puts chromium's window inside the control's window, as the renderer's own child window is: it then
    /// moves, hides and shows with the launcher and stays above it, and Fit keeps it at the control's size.
    /// The window manager lets go of it first (unmapped, it is withdrawn), so it does not take it back.
    /// </summary>
    void Embed(Process started)
    {
        string? found = null;
        for (int i = 0; i < 150 && found is null && !started.HasExited; i++)
        {
            found = Xdotool("search", "--onlyvisible", "--pid", started.Id.ToString()).FirstOrDefault();
            if (found is null) Thread.Sleep(200);
        }
        if (found is null) return;
        Xdotool("windowunmap", "--sync", found);
        // The window manager puts a withdrawn window back on the root window; that must be over first.
        Thread.Sleep(300);
        lock (placing)
        {
            Xdotool("windowreparent", found, parent, "windowmove", found, "0", "0",
                "windowsize", found, size.Width.ToString(), size.Height.ToString(), "windowmap", found);
            window = found;
        }
    }

    /// <summary>Sizes chromium's window to the control; the latest size wins when several changes queue up.</summary>
    void Fit()
    {
        lock (placing) size = owner.ClientSize;
        if (window is null) return;
        _ = Task.Run(() => { lock (placing) Xdotool("windowsize", window, size.Width.ToString(), size.Height.ToString()); });
    }

    /// <summary>Runs Debian's xdotool on the launcher's display; its output lines (window ids), none when it fails.</summary>
    static string[] Xdotool(params string[] arguments)
    {
        var info = new ProcessStartInfo("xdotool") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        using var process = Process.Start(info)!;
        process.ErrorDataReceived += static (_, _) => { };
        process.BeginErrorReadLine();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode == 0 ? output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries) : [];
    }

    public void PostWebMessageAsJson(string webMessageAsJson) => Post(webMessageAsJson, "message");

    void Post(string json, string kind)
    {
        string frame = "event: " + kind + "\ndata: " + json.Replace("\n", "\ndata: ") + "\n\n";
        lock (pages) foreach (var page in pages) page.Add(frame);
    }

    internal void Close()
    {
        try { if (browser is { HasExited: false }) browser.Kill(); } catch (InvalidOperationException) { }
        browser?.WaitForExit(5000);
        listener.Close();
        lock (pages) foreach (var page in pages) page.CompleteAdding();
        try { if (profile is not null) Directory.Delete(profile, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception error) when (error is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() =>
            {
                try { Answer(context); }
                catch (Exception error) when (error is HttpListenerException or IOException or ObjectDisposedException or InvalidOperationException) { }
                finally { try { context.Response.Close(); } catch (Exception error) when (error is HttpListenerException or IOException or ObjectDisposedException or InvalidOperationException) { } }
            });
        }
    }

    /// <summary>Runs an event handler on the window's thread and waits for it, as the renderer does.</summary>
    T OnWindowThread<T>(Func<T> handler) => (T)owner.Invoke(handler);

    /// <summary>A loopback address as the page knows it (under origin); other addresses stay as they are.</summary>
    string Outside(string uri) => uri.StartsWith(loopback + "/", StringComparison.OrdinalIgnoreCase) ? origin + uri.Substring(loopback.Length) : uri;

    void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        string path = request.Url.PathAndQuery;
        if (path.StartsWith("/__webview/", StringComparison.Ordinal))
        {
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            switch (request.Url.AbsolutePath)
            {
                case "/__webview/events": Stream(response); return;
                case "/__webview/post":
                    var message = new CoreWebView2WebMessageReceivedEventArgs(origin + request.QueryString["source"], body);
                    owner.BeginInvoke(new Action(() => WebMessageReceived?.Invoke(this, message)));
                    response.StatusCode = 204;
                    return;
                case "/__webview/open":
                    // The page asks before it leaves for another address or opens a window.
                    bool allowed = request.QueryString["newWindow"] == "1"
                        ? !OnWindowThread(() => { var e = new CoreWebView2NewWindowRequestedEventArgs(Outside(body)); NewWindowRequested?.Invoke(this, e); return e.Handled; })
                        : !OnWindowThread(() => { var e = new CoreWebView2NavigationStartingEventArgs(Outside(body)); NavigationStarting?.Invoke(this, e); return e.Cancel; });
                    Write(response, 200, "OK", "text/plain", Encoding.UTF8.GetBytes(allowed ? "1" : "0"));
                    return;
            }
            response.StatusCode = 404;
            return;
        }
        string uri = origin + path;
        string destination = request.Headers["Sec-Fetch-Dest"] ?? "";
        // A document load in the top window is a navigation: a cancelled one is answered with 204,
        // which leaves chromium on the page it shows.
        if (request.Headers["Sec-Fetch-Mode"] == "navigate" && destination == "document"
            && OnWindowThread(() => { var e = new CoreWebView2NavigationStartingEventArgs(uri); NavigationStarting?.Invoke(this, e); return e.Cancel; }))
        {
            response.StatusCode = 204;
            return;
        }
        var kind = destination switch
        {
            "document" or "iframe" => CoreWebView2WebResourceContext.Document, "style" => CoreWebView2WebResourceContext.Stylesheet,
            "script" => CoreWebView2WebResourceContext.Script, "image" => CoreWebView2WebResourceContext.Image,
            "font" => CoreWebView2WebResourceContext.Font, "audio" or "video" => CoreWebView2WebResourceContext.Media,
            "manifest" => CoreWebView2WebResourceContext.Manifest, "empty" => CoreWebView2WebResourceContext.Fetch,
            _ => CoreWebView2WebResourceContext.Other,
        };
        CoreWebView2WebResourceResponse? answer = null;
        if (filters.Any(f => f.Pattern.IsMatch(uri) && (f.Context == CoreWebView2WebResourceContext.All || f.Context == kind)))
            answer = OnWindowThread(() =>
            {
                var e = new CoreWebView2WebResourceRequestedEventArgs(new(uri, request.HttpMethod), kind);
                WebResourceRequested?.Invoke(this, e);
                return e.Response;
            });
        // Without an answer the request would go to the network, and the page's host is not there.
        if (answer is null) { response.StatusCode = 502; return; }
        byte[] content;
        using (var buffer = new MemoryStream()) { answer.Content?.CopyTo(buffer); answer.Content?.Dispose(); content = buffer.ToArray(); }
        string? type = null;
        foreach (var line in answer.Headers.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
        {
            int colon = line.IndexOf(':');
            if (colon <= 0) continue;
            string name = line.Substring(0, colon).Trim(), value = line.Substring(colon + 1).Trim();
            if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) type = value;
            else response.Headers[name] = value;
        }
        if (type is not null && type.StartsWith("text/html", StringComparison.OrdinalIgnoreCase)) content = WithBridge(content);
        Write(response, answer.StatusCode, answer.ReasonPhrase, type, content);
    }

    /// <summary>Puts bridge.js first in the document's head, so it runs before the page's own scripts.</summary>
    static byte[] WithBridge(byte[] html)
    {
        using var resource = typeof(CoreWebView2).Assembly.GetManifestResourceStream("bridge.js")!;
        string script = "<script>" + new StreamReader(resource).ReadToEnd() + "</script>";
        string text = Encoding.UTF8.GetString(html);
        var head = Regex.Match(text, "<head[^>]*>", RegexOptions.IgnoreCase);
        int at = head.Success ? head.Index + head.Length : 0;
        return Encoding.UTF8.GetBytes(text.Insert(at, script));
    }

    static void Write(HttpListenerResponse response, int status, string reason, string? type, byte[] content)
    {
        response.StatusCode = status;
        response.StatusDescription = reason;
        if (type is not null) response.ContentType = type;
        response.ContentLength64 = content.Length;
        response.OutputStream.Write(content, 0, content.Length);
    }

    /// <summary>The event stream of one page: every web message posted while it is open.</summary>
    void Stream(HttpListenerResponse response)
    {
        var queue = new BlockingCollection<string>();
        lock (pages) pages.Add(queue);
        try
        {
            response.ContentType = "text/event-stream";
            response.Headers["Cache-Control"] = "no-cache";
            response.SendChunked = true;
            var output = response.OutputStream;
            // The first frame lets the page know the stream is open before it posts anything.
            string frame = ": open\n\n";
            while (true)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(frame);
                output.Write(bytes, 0, bytes.Length);
                output.Flush();
                if (queue.IsCompleted) return;
                try { if (!queue.TryTake(out frame!, 15000)) frame = ": keep-alive\n\n"; }
                catch (InvalidOperationException) { return; }
            }
        }
        finally { lock (pages) pages.Remove(queue); }
    }
}
