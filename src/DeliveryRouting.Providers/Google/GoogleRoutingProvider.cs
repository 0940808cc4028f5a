using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using DeliveryRouting.Core.Abstractions;
using DeliveryRouting.Core.Exceptions;
using DeliveryRouting.Core.Models;
using DeliveryRouting.Core.Services;
using DeliveryRouting.Providers.Common;
using Microsoft.Extensions.Logging;

namespace DeliveryRouting.Providers.Google;

/// <summary>
/// Google Maps: the Geocoding API for addresses and the Routes API (computeRoutes) for directions.
/// </summary>
public sealed class GoogleRoutingProvider(
    IHttpClientFactory httpClientFactory,
    ICredentialStore credentials,
    TimeProvider timeProvider,
    ILogger<GoogleRoutingProvider> logger) : IRoutingProvider
{
    public const string HttpClientName = "Google";

    internal const string GeocodeUrl = "https://maps.googleapis.com/maps/api/geocode/json";
    internal const string RoutesUrl = "https://routes.googleapis.com/directions/v2:computeRoutes";

    /// <summary>The Routes API returns only the fields named here; ParseRoute reads no others.</summary>
    internal const string FieldMask =
        "routes.optimizedIntermediateWaypointIndex,routes.legs.distanceMeters,routes.legs.duration," +
        "routes.legs.polyline.encodedPolyline,routes.legs.startLocation,routes.legs.endLocation," +
        "routes.legs.steps.distanceMeters,routes.legs.steps.staticDuration,routes.legs.steps.startLocation," +
        "routes.legs.steps.navigationInstruction";

    /// <summary>Origin, destination and up to 25 intermediates.</summary>
    private static readonly ProviderCapabilities DefaultCapabilities = new(27, true, true, true, true, true);

    public MapProvider Provider => MapProvider.Google;

    public string DisplayName => "Google Maps";

    public ProviderCapabilities Capabilities => DefaultCapabilities;

    public bool IsConfigured => !string.IsNullOrWhiteSpace(credentials.Get(CredentialNames.GoogleApiKey));

    public async Task<GeoPoint> GeocodeAsync(string address, RouteOptions options, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        string key = RequireKey();
        string url = $"{GeocodeUrl}?address={Uri.EscapeDataString(address)}&language={Uri.EscapeDataString(options.Language)}&key={Uri.EscapeDataString(key)}";

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        using JsonDocument document = await ProviderHttp.SendAsync(
            httpClientFactory.CreateClient(HttpClientName), request, Provider, ReadError, cancellationToken).ConfigureAwait(false);

        // The Geocoding API answers HTTP 200 for its failures; the status in the body decides.
        // ZERO_RESULTS falls through to "Address not found."
        string? status = document.RootElement.Prop("status").AsString();
        if (status is not "OK" and not "ZERO_RESULTS")
        {
            throw new RoutingException("Google Maps geocoding failed: " + (ReadError(document.RootElement) ?? "no status"), Provider);
        }

        GeoPoint? point = document.RootElement.Prop("results").Item(0).Prop("geometry").Prop("location").AsGeoPoint();
        return point ?? throw new RoutingException("Address not found.", Provider);
    }

    public async Task<SegmentResult> CalculateSegmentAsync(SegmentRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.Stops.Count < 2)
        {
            throw new ArgumentException("At least two stops are required.", nameof(request));
        }

        string key = RequireKey();
        var warnings = new List<string>();
        using var message = new HttpRequestMessage(HttpMethod.Post, RoutesUrl)
        {
            Content = JsonContent.Create(BuildRequestBody(request, warnings)),
        };
        message.Headers.Add("X-Goog-Api-Key", key);
        message.Headers.Add("X-Goog-FieldMask", FieldMask);

        using JsonDocument document = await ProviderHttp.SendAsync(
            httpClientFactory.CreateClient(HttpClientName), message, Provider, ReadError, cancellationToken).ConfigureAwait(false);

        SegmentResult result = ParseRoute(document.RootElement, request.Stops.Count, warnings);
        logger.LogDebug("Google route: {Legs} legs, {Points} path points", result.Legs.Count, result.Path.Count);
        return result;
    }

    internal JsonObject BuildRequestBody(SegmentRequest request, List<string> warnings)
    {
        RouteOptions options = request.Options;
        var intermediates = new JsonArray();
        foreach (RouteStop stop in request.Stops.Skip(1).Take(request.Stops.Count - 2))
        {
            intermediates.Add(Waypoint(stop));
        }

        var body = new JsonObject
        {
            ["origin"] = Waypoint(request.Stops[0]),
            ["destination"] = Waypoint(request.Stops[^1]),
            ["intermediates"] = intermediates,
            ["travelMode"] = "DRIVE",
            ["routingPreference"] = options.UseTraffic ? "TRAFFIC_AWARE" : "TRAFFIC_UNAWARE",
            ["routeModifiers"] = new JsonObject
            {
                ["avoidTolls"] = options.AvoidTolls,
                ["avoidHighways"] = options.AvoidHighways,
                ["avoidFerries"] = options.AvoidFerries,
            },
            ["languageCode"] = options.Language,
            ["units"] = "METRIC",
        };

        if (request.OptimizeIntermediates)
        {
            body["optimizeWaypointOrder"] = true;
        }

        // Only a future departure is sent, in UTC; a past one is left out with a warning.
        if (options.DepartureTime is { } departure && departure > timeProvider.GetUtcNow())
        {
            body["departureTime"] = departure.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }
        else if (options.DepartureTime is not null)
        {
            warnings.Add("Departure time is in the past, so the current time was used.");
        }

        return body;
    }

    /// <summary>
    /// Reads the first route. Legs come in driving order; StopOrder comes from the optimized
    /// intermediate indexes when they name each intermediate once, otherwise it is 0..n-1.
    /// </summary>
    internal static SegmentResult ParseRoute(JsonElement root, int stopCount, List<string> warnings)
    {
        // Google answers {} when it finds no route.
        JsonElement? route = root.Prop("routes").Item(0);
        if (route is null)
        {
            throw new RoutingException("Google Maps could not find a driving route between these stops.", MapProvider.Google);
        }

        var legs = new List<SegmentLeg>();
        var path = new List<GeoPoint>();
        foreach (JsonElement leg in route.Prop("legs").Items())
        {
            var steps = new List<RouteStep>();
            foreach (JsonElement step in leg.Prop("steps").Items())
            {
                JsonElement? instruction = step.Prop("navigationInstruction");
                steps.Add(new RouteStep(
                    instruction.Prop("instructions").AsString() ?? "Continue",
                    step.Prop("distanceMeters").AsDouble(),
                    Seconds(step.Prop("staticDuration")),
                    step.Prop("startLocation").Prop("latLng").AsGeoPoint(),
                    instruction.Prop("maneuver").AsString()));
            }

            IReadOnlyList<GeoPoint> legPath = PolylineDecoder.Decode(leg.Prop("polyline").Prop("encodedPolyline").AsString());
            // Consecutive legs share their joint point; it is kept once.
            int skip = path.Count > 0 && legPath.Count > 0 && path[^1] == legPath[0] ? 1 : 0;
            path.AddRange(legPath.Skip(skip));

            legs.Add(new SegmentLeg(
                leg.Prop("distanceMeters").AsDouble(),
                Seconds(leg.Prop("duration")),
                steps,
                leg.Prop("startLocation").Prop("latLng").AsGeoPoint() ?? (legPath.Count > 0 ? legPath[0] : null),
                leg.Prop("endLocation").Prop("latLng").AsGeoPoint() ?? (legPath.Count > 0 ? legPath[^1] : null)));
        }

        // The indexes count intermediates from 0, so stop i + 1 of the request.
        var indices = route.Prop("optimizedIntermediateWaypointIndex").Items().Select(item => item.AsInt(-1)).ToList();
        int intermediates = stopCount - 2;
        bool usable = intermediates > 0 && indices.Count == intermediates && indices.All(i => i >= 0 && i < intermediates);
        List<int> order = usable
            ? [0, .. indices.Select(i => i + 1), stopCount - 1]
            : [.. Enumerable.Range(0, stopCount)];

        return new SegmentResult(order, legs, path, warnings);
    }

    /// <summary>Coordinates when the stop has them, otherwise the address text.</summary>
    private static JsonObject Waypoint(RouteStop stop)
        => stop.Location is { } point
            ? new JsonObject
            {
                ["location"] = new JsonObject
                {
                    ["latLng"] = new JsonObject { ["latitude"] = point.Latitude, ["longitude"] = point.Longitude },
                },
            }
            : new JsonObject { ["address"] = stop.Address };

    /// <summary>Reads a protobuf duration such as "165s" or "12.5s"; anything else is zero.</summary>
    private static TimeSpan Seconds(JsonElement? value)
    {
        string? text = value.AsString();
        return text is not null && text.EndsWith("s", StringComparison.Ordinal)
               && double.TryParse(text[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds)
            ? TimeSpan.FromSeconds(seconds)
            : TimeSpan.Zero;
    }

    /// <summary>
    /// The Routes API nests its error as error.message and error.status; the Geocoding API puts
    /// error_message and status at the top. Gives "message (status)", either alone, or null.
    /// </summary>
    private static string? ReadError(JsonElement root)
    {
        JsonElement? error = root.Prop("error");
        string? message = error is null ? root.Prop("error_message").AsString() : error.Prop("message").AsString();
        string? status = (error ?? root).Prop("status").AsString();
        return string.IsNullOrWhiteSpace(message) ? status : message + (string.IsNullOrWhiteSpace(status) ? "" : " (" + status + ")");
    }

    private string RequireKey()
    {
        string? key = credentials.Get(CredentialNames.GoogleApiKey);
        // Checked per request, so nothing is sent when no key is stored.
        return string.IsNullOrWhiteSpace(key)
            ? throw new ProviderNotConfiguredException(Provider)
            : key.Trim();
    }
}
