// Stand-in for Microsoft.Web.WebView2.WinForms.WebView2, the Windows Forms control of the WebView2
// package, which hosts the Edge browser engine (not available here). It shows the title and address
// of the document it was given instead of rendering it.
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

/// <summary>
/// Browser control; <see cref="CoreWebView2"/> is set once <see cref="EnsureCoreWebView2Async"/> has run.
/// </summary>
public class WebView2 : Control
{
    private readonly Label _page = new()
    {
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleCenter,
        BackColor = SystemColors.Window,
    };

    /// <summary>
    /// Creates the control, blank until a document is shown.
    /// </summary>
    public WebView2()
    {
        Controls.Add(_page);
    }

    /// <summary>
    /// The browser, or null before initialisation.
    /// </summary>
    public CoreWebView2? CoreWebView2 { get; private set; }

    /// <summary>
    /// Creates the browser in <paramref name="environment"/>.
    /// </summary>
    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
    {
        CoreWebView2 ??= new CoreWebView2(environment, Show);
        return Task.CompletedTask;
    }

    private void Show(string title, string uri, CoreWebView2WebResourceResponse? response)
    {
        string status = response is null ? "Not served" : $"{response.StatusCode} {response.ReasonPhrase}";
        _page.Text = $"{(title.Length > 0 ? title : "(untitled)")}\r\n\r\n{uri}\r\n{status}";
    }
}
