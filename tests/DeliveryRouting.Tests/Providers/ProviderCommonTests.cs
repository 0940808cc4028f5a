/*
 * Checks behaviour that the map providers share, all driven through ProviderTestHost. It covers
 * how HTTP failures become RoutingException messages, how the Providers:Endpoint setting rewrites
 * request URLs, what happens when no credentials are stored, and how the rendered map page embeds
 * route data. The last two tests run once for each of the four providers.
 */
using DeliveryRouting.Core.Abstractions;
using DeliveryRouting.Core.Exceptions;
using DeliveryRouting.Core.Models;

namespace DeliveryRouting.Tests.Providers;

public class ProviderCommonTests
{
    /// <summary>
    /// Markup-breaking text used as every key and as a marker title; the page test below requires
    /// that none of it appears as raw markup.
    /// </summary>
    private const string Hostile = "</script><script>alert(1)</script><b>";

    [Theory]
    [InlineData(401, """{"error":{"code":"InvalidKey","message":"Bad key"}}""", "Azure Maps rejected the API key or token: Bad key (InvalidKey)")]
    [InlineData(403, "", "Azure Maps denied access — check that the API is enabled for this key and that billing is set up.")]
    [InlineData(404, "not json", "Azure Maps could not find a route.")]
    [InlineData(200, "not json", "Azure Maps returned an unreadable response.")]
    public async Task Http_failures_become_provider_messages(int status, string body, string message)
    {
        // Azure Maps cases. A 401 JSON error keeps its message and code, and a 403 gives fixed
        // advice even with an empty body. A 404 with a non-JSON body still maps to a not-found
        // message, and a 200 whose body is not JSON is reported as unreadable.
        using var host = new ProviderTestHost(_ => (status, body)).With(CredentialNames.AzureMapsKey, "akey");

        var error = await Assert.ThrowsAsync<RoutingException>(() => host.Routing(MapProvider.AzureMaps).GeocodeAsync("10 Main St", new RouteOptions(), CancellationToken.None));

        Assert.Equal(message, error.Message);
    }

    [Theory]
    [InlineData(null, "https://maps.googleapis.com/maps/api/geocode/json?address=A&language=en-CA&key=gkey")]
    [InlineData("http://127.0.0.1:5080/", "http://127.0.0.1:5080/maps/api/geocode/json?address=A&language=en-CA&key=gkey")]
    public async Task The_endpoint_setting_redirects_requests_keeping_path_and_query(string? endpoint, string url)
    {
        // With a null endpoint the provider's own host is used. With a local endpoint only the
        // scheme, host and port change, while the path and query stay.
        using var host = new ProviderTestHost(_ => (200, """{"status":"OK","results":[{"geometry":{"location":{"lat":1,"lng":2}}}]}"""), endpoint)
            .With(CredentialNames.GoogleApiKey, "gkey");

        await host.Routing(MapProvider.Google).GeocodeAsync("A", new RouteOptions(), CancellationToken.None);

        Assert.Equal(url, Assert.Single(host.Requests).Uri.AbsoluteUri);
    }

    [Theory]
    [InlineData(MapProvider.Google)]
    [InlineData(MapProvider.AzureMaps)]
    [InlineData(MapProvider.MapQuest)]
    [InlineData(MapProvider.Apple)]
    public async Task Without_credentials_nothing_is_sent_and_the_map_page_says_where_to_enter_them(MapProvider provider)
    {
        // No credentials are stored, so every Get on the host returns an empty string.
        using var host = new ProviderTestHost(_ => (200, "{}"));

        await Assert.ThrowsAsync<ProviderNotConfiguredException>(() => host.Routing(provider).GeocodeAsync("A", new RouteOptions(), CancellationToken.None));
        var page = await host.Renderer(provider).RenderAsync(MapViewModel.Empty(new GeoPoint(43, -79)), CancellationToken.None);

        // Geocoding must throw before any HTTP request, and rendering must not send one either.
        Assert.Empty(host.Requests);
        Assert.Contains("map is not available", page);
        // The menu path appears HTML-encoded, so the > is written as &gt;.
        Assert.Contains("Tools &gt; API Keys", page);
    }

    [Theory]
    [InlineData(MapProvider.Google)]
    [InlineData(MapProvider.AzureMaps)]
    [InlineData(MapProvider.MapQuest)]
    [InlineData(MapProvider.Apple)]
    public async Task The_route_page_holds_path_and_markers_and_keeps_text_inside_the_script(MapProvider provider)
    {
        using var host = new ProviderTestHost(_ => (200, "{}"))
            .With(CredentialNames.GoogleApiKey, Hostile).With(CredentialNames.AzureMapsKey, Hostile).With(CredentialNames.MapQuestApiKey, Hostile);
        // Apple needs a team id, a key id and a private key rather than a single API key, so it
        // gets a generated key pair.
        host.WithAppleKey();
        var model = new MapViewModel(
            [new GeoPoint(43.1, -79.1), new GeoPoint(43.2, -79.25)],
            [new MapMarker("S", "S. Depot", new GeoPoint(43.1, -79.1), StopKind.Start), new MapMarker("1", Hostile, new GeoPoint(43.2, -79.25), StopKind.Delivery)],
            new GeoPoint(43, -79));

        var page = await host.Renderer(provider).RenderAsync(model, CancellationToken.None);

        // The expected JSON stops before the hostile title, whose escaped form is not pinned here.
        // The center comes first, and marker kinds are written in lower case.
        Assert.Contains("""const ROUTE = {"center":[43,-79],"path":[[43.1,-79.1],[43.2,-79.25]],"markers":[{"lat":43.1,"lng":-79.1,"label":"S","title":"S. Depot","kind":"start"},{"lat":43.2,"lng":-79.25,"label":"1",""", page);
        Assert.Contains("\"kind\":\"delivery\"", page);
        Assert.Contains("function showError(", page);
        Assert.Contains("function textNode(", page);
        Assert.Contains("<div id=\"map\">", page);
        // Neither the hostile keys nor the marker title may appear as raw markup anywhere in the
        // page.
        Assert.DoesNotContain("<script>alert", page);
        Assert.DoesNotContain("<b>", page);
    }
}
