/*
 * Adapts the MapQuest Directions and Geocoding web APIs to IRoutingProvider. GeocodeAsync sends a
 * GET request and keeps the first match. CalculateSegmentAsync builds a JSON body with
 * BuildRequestBody, POSTs it to the plain or optimized route endpoint, checks the status inside
 * the body with EnsureSuccess, and converts the answer with ParseRoute. One warnings list runs
 * through that path: the request builder and the parser both append to it, and it ends up in the
 * returned SegmentResult. Every call reads the API key fresh from the credential store.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using DeliveryRouting.Core.Abstractions;
using DeliveryRouting.Core.Exceptions;
using DeliveryRouting.Core.Models;
using DeliveryRouting.Providers.Common;
using Microsoft.Extensions.Logging;

namespace DeliveryRouting.Providers.MapQuest;

/// <summary>
/// Routing adapter for MapQuest.
/// </summary>
public sealed class MapQuestRoutingProvider(
    IHttpClientFactory httpClientFactory,
    ICredentialStore credentials,
    TimeProvider timeProvider,
    ILogger<MapQuestRoutingProvider> logger) : IRoutingProvider
{
    /// <summary>
    /// AddMapProviders registers the named HttpClient under this same name, and both requests here
    /// ask the factory for it.
    /// </summary>
    public const string HttpClientName = "MapQuest";

    internal const string RouteUrl = "https://www.mapquestapi.com/directions/v2/route";
    internal const string OptimizedRouteUrl = "https://www.mapquestapi.com/directions/v2/optimizedroute";
    internal const string GeocodeUrl = "https://www.mapquestapi.com/geocoding/v1/address";

    private static readonly ProviderCapabilities DefaultCapabilities = new(25, true, true, true, true, true);

    [System.Diagnostics.CodeAnalysis.SuppressMessage(
        "Maintainability",
        "CA1502:Avoid excessive complexity",
        Justification = "Straight-line request building; the branches mirror the MapQuest API options.")]
    internal JsonObject BuildRequestBody(SegmentRequest request, List<string> warnings)
    {
        RouteOptions options = request.Options;

        var locations = new JsonArray();
        foreach (RouteStop stop in request.Stops)
        {
            locations.Add(Location(stop));
        }

        // Unit "k" makes MapQuest report distances in kilometres, which ParseRoute multiplies by
        // 1000 to get metres. Locale swaps '-' for '_', so "en-US" becomes "en_US".
        var routeSettings = new JsonObject
        {
            ["unit"] = "k",
            ["routeType"] = "fastest",
            ["narrativeType"] = "text",
            ["fullShape"] = true,
            ["shapeFormat"] = "raw",
            ["doReverseGeocode"] = false,
            ["useTraffic"] = options.UseTraffic,
            ["locale"] = options.Language.Replace('-', '_'),
        };

        var avoids = new JsonArray();
        if (options.AvoidHighways)
        {
            avoids.Add("Limited Access");
        }
        if (options.AvoidTolls)
        {
            avoids.Add("Toll Road");
        }
        if (options.AvoidFerries)
        {
            avoids.Add("Ferry");
        }
        // The avoids array is always sent, even when it is empty because no avoid option is set.
        routeSettings["avoids"] = avoids;

        // Only a future departure is sent, as the clock time in the departure's own offset. A
        // past departure is left out and a warning is added instead.
        if (options.DepartureTime is { } departure && departure > timeProvider.GetUtcNow())
        {
            // MapQuest takes the departure as a local date and time.
            routeSettings["timeType"] = 2;
            routeSettings["dateType"] = 0;
            // The date and time are formatted from the departure's own clock and its offset is
            // dropped. For example, 08:30+02:00 is sent as localTime "08:30" and is not converted
            // to UTC.
            routeSettings["date"] = departure.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
            routeSettings["localTime"] = departure.ToString("HH:mm", CultureInfo.InvariantCulture);
        }
        else if (options.DepartureTime is not null)
        {
            // A departure equal to the current time also lands here, because the check above needs
            // a strictly later time.
            warnings.Add("Departure time is in the past, so the current time was used.");
        }

        return new JsonObject
        {
            ["locations"] = locations,
            ["options"] = routeSettings,
        };
    }

    /// <summary>
    /// Converts a successful response into a SegmentResult. A body without "route" means no
    /// drivable route and raises RoutingException.
    /// </summary>
    internal static SegmentResult ParseRoute(
        System.Text.Json.JsonElement root,
        int stopCount,
        List<string> warnings)
    {
        System.Text.Json.JsonElement? route = JsonExtensions.Prop(root, "route");
        if (route is null)
        {
            throw new RoutingException(
                "MapQuest could not find a driving route between these stops.",
                MapProvider.MapQuest);
        }

        var legs = new List<SegmentLeg>();
        foreach (System.Text.Json.JsonElement leg in route.Prop("legs").Items())
        {
            var steps = new List<RouteStep>();
            foreach (System.Text.Json.JsonElement maneuver in leg.Prop("maneuvers").Items())
            {
                // A missing narrative becomes "Continue". Distance comes in kilometres and is
                // turned into metres; time comes in seconds.
                string instruction = maneuver.Prop("narrative").AsString() ?? "Continue";
                double meters = maneuver.Prop("distance").AsDouble() * 1000;
                TimeSpan duration = TimeSpan.FromSeconds(maneuver.Prop("time").AsDouble());
                steps.Add(new RouteStep(
                    instruction,
                    meters,
                    duration,
                    maneuver.Prop("startPoint").AsGeoPoint(),
                    maneuver.Prop("turnType").AsString()));
            }

            // The leg's start and end are the start points of its first and last maneuver. Both
            // are null when the leg has no maneuvers.
            GeoPoint? start = steps.Count > 0 ? steps[0].Location : null;
            GeoPoint? end = steps.Count > 0 ? steps[^1].Location : null;
            TimeSpan legDuration = TimeSpan.FromSeconds(leg.Prop("time").AsDouble());
            legs.Add(new SegmentLeg(leg.Prop("distance").AsDouble() * 1000, legDuration, steps, start, end));
        }

        var path = new List<GeoPoint>();
        List<double> coordinates = route.Prop("shape").Prop("shapePoints").Items()
            .Select(value => JsonExtensions.AsDouble(value)).ToList();
        // shapePoints is one flat number list that is read two values at a time. For example,
        // [40.1, -75.2, 40.3, -75.4] gives two points, and an odd trailing value is dropped.
        for (int i = 0; i + 1 < coordinates.Count; i += 2)
        {
            path.Add(new GeoPoint(coordinates[i], coordinates[i + 1]));
        }

        // Entries that cannot be read become -1. The sequence is kept only if it has exactly
        // stopCount entries, all in range. With 4 stops, [0, 2, 1, 3] is kept, but [0, 2, 1] falls
        // back to [0, 1, 2, 3].
        var indices = route.Prop("locationSequence").Items().Select(item => JsonExtensions.AsInt(item, -1)).ToList();
        bool usable = indices.Count == stopCount && indices.All(i => i >= 0 && i < stopCount);

        // Info messages are appended after any warnings BuildRequestBody already added, to the
        // same list the caller passed in.
        foreach (System.Text.Json.JsonElement message in root.Prop("info").Prop("messages").Items())
        {
            string? text = JsonExtensions.AsString(message);
            if (!string.IsNullOrWhiteSpace(text))
            {
                warnings.Add(text);
            }
        }

        return new SegmentResult(
            usable ? indices : [.. Enumerable.Range(0, stopCount)],
            legs,
            path,
            warnings);
    }

    /// <summary>
    /// Stops with coordinates are sent as a latLng object; all others are sent as their address
    /// text.
    /// </summary>
    private static JsonNode Location(RouteStop stop)
        => stop.Location is { } point
            ? new JsonObject
            {
                ["latLng"] = new JsonObject { ["lat"] = point.Latitude, ["lng"] = point.Longitude },
            }
            : JsonValue.Create(stop.Address)!;

    /// <summary>
    /// MapQuest answers HTTP 200 for most failures, so the status code inside the body is authoritative.
    /// </summary>
    private void EnsureSuccess(System.Text.Json.JsonElement root)
    {
        // Status 0 means success. Any other value is turned into a RoutingException even when the
        // HTTP status was 200.
        int code = root.Prop("info").Prop("statuscode").AsInt();
        if (code == 0)
        {
            return;
        }

        string message = ReadError(root) ?? $"status {code}";
        // The codes are grouped into key, routing and usage-limit problems, and all others get the
        // generic prefix. The message falls back to "status N" when the body has no info messages.
        string summary = code switch
        {
            401 or 403 => "MapQuest rejected the API key: " + message,
            402 or 602 or 610 or 612 => "MapQuest could not route between these locations: " + message,
            429 => "MapQuest usage limit reached: " + message,
            _ => "MapQuest error: " + message,
        };
        throw new RoutingException(summary, Provider);
    }

    /// <summary>
    /// Also passed to ProviderHttp.SendAsync as its error reader. It joins all string messages with
    /// spaces, or returns null when there are none.
    /// </summary>
    private static string? ReadError(System.Text.Json.JsonElement root)
    {
        var messages = root.Prop("info").Prop("messages").Items()
            .Select(item => JsonExtensions.AsString(item)).OfType<string>().ToList();
        return messages.Count == 0 ? null : string.Join(" ", messages);
    }

    /// <summary>
    /// Throws ProviderNotConfiguredException for a missing or blank key, so no request is built
    /// without one. The key is trimmed before use.
    /// </summary>
    private string RequireKey()
    {
        string? key = credentials.Get(CredentialNames.MapQuestApiKey);
        return string.IsNullOrWhiteSpace(key)
            ? throw new ProviderNotConfiguredException(Provider)
            : key.Trim();
    }

    public MapProvider Provider => MapProvider.MapQuest;

    public string DisplayName => "MapQuest";

    public ProviderCapabilities Capabilities => DefaultCapabilities;

    public bool IsConfigured => !string.IsNullOrWhiteSpace(credentials.Get(CredentialNames.MapQuestApiKey));

    public async Task<GeoPoint> GeocodeAsync(string address, RouteOptions options, CancellationToken cancellationToken)
    {
        string key = RequireKey();
        // Both the key and the address are URL-escaped. maxResults=1 asks MapQuest for a single
        // match.
        string url = $"{GeocodeUrl}?key={Uri.EscapeDataString(key)}&location={Uri.EscapeDataString(address)}&maxResults=1";

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        using System.Text.Json.JsonDocument document = await ProviderHttp.SendAsync(
            httpClientFactory.CreateClient(HttpClientName),
            request,
            Provider,
            ReadError,
            cancellationToken).ConfigureAwait(false);

        EnsureSuccess(document.RootElement);
        // Takes the latLng of the first location of the first result. If any part of that chain is
        // absent, the result is "Address not found."
        GeoPoint? point = document.RootElement.Prop("results").Item(0).Prop("locations").Item(0).Prop("latLng").AsGeoPoint();
        return point ?? throw new RoutingException("Address not found.", Provider);
    }

    public async Task<SegmentResult> CalculateSegmentAsync(SegmentRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // This check runs before the key lookup, so a bad request fails with ArgumentException
        // even when no key is configured.
        if (request.Stops.Count < 2)
        {
            throw new ArgumentException("At least two stops are required.", nameof(request));
        }

        string key = RequireKey();
        var warnings = new List<string>();

        // The optimized endpoint is used only when optimization is asked for and there are more
        // than three stops. Three stops leave a single intermediate, so there is no order to
        // choose.
        string endpoint = request.OptimizeIntermediates && request.Stops.Count > 3
            ? OptimizedRouteUrl
            : RouteUrl;

        string url = $"{endpoint}?key={Uri.EscapeDataString(key)}";
        // BuildRequestBody runs here, before the send, and may add the past-departure warning that
        // ParseRoute later extends.
        using var message = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(BuildRequestBody(request, warnings)),
        };

        using System.Text.Json.JsonDocument document = await ProviderHttp.SendAsync(
            httpClientFactory.CreateClient(HttpClientName),
            message,
            Provider,
            ReadError,
            cancellationToken).ConfigureAwait(false);

        // Must run before ParseRoute, because error answers can arrive with HTTP 200 and a body
        // that has no route.
        EnsureSuccess(document.RootElement);
        SegmentResult result = ParseRoute(document.RootElement, request.Stops.Count, warnings);
        logger.LogDebug("MapQuest route: {Legs} legs, {Points} path points", result.Legs.Count, result.Path.Count);
        return result;
    }
}
