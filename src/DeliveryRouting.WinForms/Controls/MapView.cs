using System.Text;
using System.Windows.Forms;
using DeliveryRouting.WinForms.Infrastructure;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DeliveryRouting.WinForms.Controls;

/// <summary>
/// Shows a provider's map page in a WebView2 browser whose data folder is per user.
/// </summary>
public sealed class MapView : UserControl
{
    /// <summary>
    /// Address the page is served at. The Google renderer asks keys to allow this referrer.
    /// </summary>
    private const string PageUri = "https://deliveryrouting.local/";

    private readonly WebView2 _webView = new() { Dock = DockStyle.Fill };
    private Task? _initialization;
    private string _html = string.Empty;

    /// <summary>
    /// Creates the view; the browser is started by the first <see cref="ShowHtmlAsync"/>.
    /// </summary>
    public MapView()
    {
        Controls.Add(_webView);
    }

    /// <summary>
    /// Shows <paramref name="html"/> as the page at <see cref="PageUri"/>.
    /// </summary>
    public async Task ShowHtmlAsync(string html)
    {
        _html = html;
        // Every call waits for the one initialisation, so calls made during it navigate after it.
        _initialization ??= InitializeAsync();
        await _initialization;
        _webView.CoreWebView2!.Navigate(PageUri);
    }

    private async Task InitializeAsync()
    {
        CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, AppPaths.WebViewDataDirectory);
        await _webView.EnsureCoreWebView2Async(environment);
        _webView.CoreWebView2!.AddWebResourceRequestedFilter(PageUri, CoreWebView2WebResourceContext.Document);
        // The page is served from memory, so it has an https origin without a web server.
        _webView.CoreWebView2.WebResourceRequested += (_, e) => e.Response = environment.CreateWebResourceResponse(
            new MemoryStream(Encoding.UTF8.GetBytes(_html)), 200, "OK", "Content-Type: text/html; charset=utf-8");
    }
}
