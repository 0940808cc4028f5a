// Stand-in for the Microsoft.Web.WebView2.Core types of the WebView2 package, which drive the Edge
// browser engine (not available here). Only the members DeliveryRouting's MapView calls exist. A
// navigation asks the WebResourceRequested handlers for the document instead of the network.
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

/// <summary>
/// The browser environment: its user-data folder and the responses made for it.
/// </summary>
public sealed class CoreWebView2Environment
{
    private CoreWebView2Environment(string? userDataFolder)
    {
        UserDataFolder = userDataFolder;
    }

    /// <summary>
    /// Folder the browser keeps its data in; the last shown document is written there.
    /// </summary>
    internal string? UserDataFolder { get; }

    /// <summary>
    /// Creates an environment over the given user-data folder, creating the folder.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
    {
        if (userDataFolder is not null)
        {
            Directory.CreateDirectory(userDataFolder);
        }

        return Task.FromResult(new CoreWebView2Environment(userDataFolder));
    }

    /// <summary>
    /// Creates a response for a WebResourceRequested handler to hand back.
    /// </summary>
    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers) =>
        new(Content, StatusCode, ReasonPhrase);
}

/// <summary>
/// Which kinds of request a filter applies to.
/// </summary>
public enum CoreWebView2WebResourceContext
{
    /// <summary>
    /// Top-level documents.
    /// </summary>
    Document = 1,
}

/// <summary>
/// A response supplied by the host instead of the network.
/// </summary>
public sealed class CoreWebView2WebResourceResponse
{
    internal CoreWebView2WebResourceResponse(Stream content, int statusCode, string reasonPhrase)
    {
        Content = content;
        StatusCode = statusCode;
        ReasonPhrase = reasonPhrase;
    }

    /// <summary>
    /// The response body.
    /// </summary>
    internal Stream Content { get; }

    /// <summary>
    /// The HTTP status code.
    /// </summary>
    internal int StatusCode { get; }

    /// <summary>
    /// The HTTP reason phrase.
    /// </summary>
    internal string ReasonPhrase { get; }
}

/// <summary>
/// Arguments of <see cref="CoreWebView2.WebResourceRequested"/>.
/// </summary>
public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
{
    internal CoreWebView2WebResourceRequestedEventArgs()
    {
    }

    /// <summary>
    /// Set by a handler to answer the request itself.
    /// </summary>
    public CoreWebView2WebResourceResponse? Response { get; set; }
}

/// <summary>
/// The browser of one control: navigation and request interception.
/// </summary>
public sealed class CoreWebView2
{
    private readonly List<Regex> _filters = [];
    private readonly CoreWebView2Environment _environment;
    private readonly Action<string, string, CoreWebView2WebResourceResponse?> _show;

    internal CoreWebView2(CoreWebView2Environment environment, Action<string, string, CoreWebView2WebResourceResponse?> show)
    {
        _environment = environment;
        _show = show;
    }

    /// <summary>
    /// Raised for each request matching a filter added with <see cref="AddWebResourceRequestedFilter"/>.
    /// </summary>
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;

    /// <summary>
    /// Routes requests for addresses matching <paramref name="uri"/> (<c>*</c> matches anything) to
    /// <see cref="WebResourceRequested"/>. The stand-in makes only document requests.
    /// </summary>
    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext) =>
        _filters.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase));

    /// <summary>
    /// Loads the document at <paramref name="uri"/>. Only a document a handler answers is shown; the
    /// stand-in has no network.
    /// </summary>
    public void Navigate(string uri)
    {
        CoreWebView2WebResourceResponse? response = null;
        if (_filters.Any(f => f.IsMatch(uri)))
        {
            CoreWebView2WebResourceRequestedEventArgs args = new();
            WebResourceRequested?.Invoke(this, args);
            response = args.Response;
        }

        string html = string.Empty;
        if (response is not null)
        {
            using StreamReader reader = new(response.Content);
            html = reader.ReadToEnd();
        }

        if (_environment.UserDataFolder is not null)
        {
            File.WriteAllText(Path.Combine(_environment.UserDataFolder, "last-document.html"), html);
        }

        Match title = Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        _show(title.Success ? System.Net.WebUtility.HtmlDecode(title.Groups[1].Value.Trim()) : string.Empty, uri, response);
    }
}
