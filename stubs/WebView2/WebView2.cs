/*
 * Stand-in for the WebView2 renderer (Microsoft.Web.WebView2.WinForms.WebView2): the real runtime
 * can't be had here. The control holds the window's place and colour; its CoreWebView2 serves the
 * page to Debian's chromium (see CoreWebView2.cs) and raises its events on this control's thread.
 * Disposing the control closes chromium and the loopback server.
 */
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    /// <summary>Null until EnsureCoreWebView2Async has finished; left unannotated, as the package has it.</summary>
#nullable disable annotations
    public CoreWebView2 CoreWebView2 { get; private set; }
#nullable restore annotations

    public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }

    public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        if (CoreWebView2 is not null) return;
        environment ??= await CoreWebView2Environment.CreateAsync();
        // Events are raised through Invoke, which needs the window handle.
        if (!IsHandleCreated) CreateHandle();
        CoreWebView2 = new CoreWebView2(environment, this);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { CoreWebView2?.Close(); CoreWebView2 = null; }
        base.Dispose(disposing);
    }
}
