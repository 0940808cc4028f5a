/*
 * Turns a route request for an ordered list of stops into one Azure Maps driving-directions call,
 * then maps the GeoJSON reply back into legs, steps and one merged path. CalculateSegmentAsync
 * first fills in coordinates for stops that lack them through GeocodeAsync. It then builds the
 * POST body with BuildRequestBody, sends it through ProviderHttp.SendAsync with ReadError for
 * failures, and parses the reply with ParseRoute. Both kinds of request go through CreateRequest,
 * which reads the key from the credential store on each call, so a missing key surfaces as
 * ProviderNotConfiguredException when a request is built. A single warnings list per segment is
 * shared by body building and parsing, so notes from both reach the result.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DeliveryRouting.Core.Abstractions;
using DeliveryRouting.Core.Exceptions;
using DeliveryRouting.Core.Models;
using DeliveryRouting.Providers.Common;
using Microsoft.Extensions.Logging;

namespace DeliveryRouting.Providers.AzureMaps;

/// <summary>Azure Maps Route Directions.</summary>
public sealed class AzureMapsRoutingProvider : IRoutingProvider
{
    /// <summary>
    /// The capability values are fixed; every instance returns this one shared object from
    /// Capabilities.
    /// </summary>
    static readonly ProviderCapabilities DefaultCapabilities = new(25, false, true, true, true, true);
    public const string HttpClientName = "AzureMaps";
    internal const string ApiVersion = "2025-01-01";
    internal const string DirectionsUrl = "https://atlas.microsoft.com/route/directions?api-version=" + ApiVersion;
    internal const string GeocodeUrl = "https://atlas.microsoft.com/geocode?api-version=" + ApiVersion;

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ICredentialStore _credentials;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<AzureMapsRoutingProvider> _logger;

    public AzureMapsRoutingProvider(IHttpClientFactory httpClientFactory, ICredentialStore credentials, TimeProvider timeProvider, ILogger<AzureMapsRoutingProvider> logger)
    {
        _httpClientFactory = httpClientFactory;
        _credentials = credentials;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    public MapProvider Provider => MapProvider.AzureMaps;
    public string DisplayName => "Azure Maps";
    public ProviderCapabilities Capabilities => DefaultCapabilities;
    /// <summary>
    /// The key is looked up on each read, so a key added to the store later takes effect without
    /// rebuilding the provider.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(_credentials.Get(CredentialNames.AzureMapsKey));

    public async Task<GeoPoint> GeocodeAsync(string address, RouteOptions options, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        // The address is escaped as a query value, and top=1 asks for only the best match, so the
        // parse below looks only at the first feature.
        var url = GeocodeUrl + "&query=" + Uri.EscapeDataString(address) + "&top=1";
        using var request = CreateRequest(HttpMethod.Get, url, options.Language);
        using var document = await ProviderHttp.SendAsync(_httpClientFactory.CreateClient(HttpClientName), request, Provider, ReadError, cancellationToken).ConfigureAwait(false);
        // GeoJSON puts longitude first; ToGeoPoint swaps it into GeoPoint's latitude, longitude
        // order, and its null result here becomes the not-found error.
        var coordinates = document.RootElement.Prop("features").Item(0).Prop("geometry").Prop("coordinates");
        return ToGeoPoint(coordinates) ?? throw new RoutingException("Address not found.", Provider);
    }

    public async Task<SegmentResult> CalculateSegmentAsync(SegmentRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Fewer than two stops cannot form a single leg, so such requests are rejected before any
        // call is made.
        if (request.Stops.Count < 2) throw new ArgumentException("At least two stops are required.", nameof(request));
        // The returned list is new and every stop in it has Location set, which BuildRequestBody
        // relies on when it reads Location.Value.
        var stops = await EnsureLocationsAsync(request.Stops, request.Options, cancellationToken).ConfigureAwait(false);
        var warnings = new List<string>();
        var body = BuildRequestBody(stops, request.Options, warnings);
        using var message = CreateRequest(HttpMethod.Post, DirectionsUrl, request.Options.Language);
        message.Content = new StringContent(body.ToJsonString(), Encoding.UTF8);
        // Setting the content type after construction replaces the text/plain default of
        // StringContent with the GeoJSON media type.
        message.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/geo+json");
        using var document = await ProviderHttp.SendAsync(_httpClientFactory.CreateClient(HttpClientName), message, Provider, ReadError, cancellationToken).ConfigureAwait(false);
        // The stop count is passed so the result can report the stops in their input order.
        var result = ParseRoute(document.RootElement, stops.Count, request.Options.UseTraffic, warnings);
        _logger.LogDebug("Azure Maps route: {Legs} legs, {Points} path points", result.Legs.Count, result.Path.Count);
        return result;
    }

    internal JsonObject BuildRequestBody(IReadOnlyList<RouteStop> stops, RouteOptions options, List<string> warnings)
    {
        var features = new JsonArray();
        for (var i = 0; i < stops.Count; i++)
        {
            // Location is always set after EnsureLocationsAsync; called directly with an unlocated
            // stop, Nullable.Value throws InvalidOperationException.
            var location = stops[i].Location!.Value;
            // Each stop becomes a Point feature, longitude first, whose pointIndex is its list
            // position, so the third stop gets pointIndex 2.
            features.Add(new JsonObject
            {
                ["type"] = "Feature",
                ["geometry"] = new JsonObject { ["type"] = "Point", ["coordinates"] = new JsonArray(location.Longitude, location.Latitude) },
                ["properties"] = new JsonObject { ["pointIndex"] = i, ["pointType"] = "waypoint" },
            });
        }

        // The avoid list is attached only when at least one flag is set.
        var avoid = new JsonArray();
        if (options.AvoidHighways) avoid.Add("limitedAccessHighways");
        if (options.AvoidTolls) avoid.Add("tollRoads");
        if (options.AvoidFerries) avoid.Add("ferries");

        // maxRouteCount of 1 asks for a single route, which matches ParseRoute taking only the
        // first RoutePath feature.
        var body = new JsonObject
        {
            ["type"] = "FeatureCollection",
            ["features"] = features,
            ["travelMode"] = "driving",
            ["optimizeRoute"] = options.UseTraffic ? "fastestWithTraffic" : "fastestWithoutTraffic",
            ["routeOutputOptions"] = new JsonArray("routePath", "itinerary"),
            ["maxRouteCount"] = 1,
        };
        if (avoid.Count > 0) body["avoid"] = avoid;
        if (options.DepartureTime is { } departAt)
        {
            // Only departure times later than now are sent, formatted in invariant culture with
            // the offset, so 14:30 at offset +02:00 ends as T14:30:00+02:00. A time equal to or
            // before now is left out and a warning is recorded instead.
            if (departAt > _timeProvider.GetUtcNow()) body["departAt"] = departAt.ToString("yyyy-MM-dd'T'HH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture);
            else warnings.Add("Departure time is in the past, so the current time was used.");
        }
        return body;
    }

    internal static SegmentResult ParseRoute(JsonElement root, int stopCount, bool useTraffic, List<string> warnings)
    {
        // The reply is one FeatureCollection mixing RoutePath, Waypoint and ManeuverPoint
        // features, told apart by properties.type.
        var features = root.Prop("features").Items().ToList();
        var routePath = features.FirstOrDefault(f => f.Prop("properties").Prop("type").AsString() == "RoutePath");
        // When no RoutePath exists, FirstOrDefault yields a default JsonElement whose ValueKind is
        // Undefined, which triggers this error.
        if (routePath.ValueKind != JsonValueKind.Object) throw new RoutingException("Azure Maps could not find a driving route between these stops.", MapProvider.AzureMaps);

        var properties = routePath.Prop("properties");
        // The RoutePath geometry holds one line per leg; points that fail ToGeoPoint are dropped,
        // so a leg path can be shorter than the reply's line.
        var legPaths = routePath.Prop("geometry").Prop("coordinates").Items().Select(line =>
            JsonExtensions.Items(line).Select(point => ToGeoPoint(point)).Where(p => p.HasValue).Select(p => p!.Value).ToList()).ToList();
        var waypoints = new Dictionary<int, GeoPoint>();
        // Waypoints are keyed by the reply's input index. Entries without an index or without a
        // valid location are skipped, and a repeated index keeps the last one.
        foreach (var point in features.Where(f => f.Prop("properties").Prop("type").AsString() == "Waypoint"))
        {
            var inputIndex = point.Prop("properties").Prop("order").Prop("inputIndex").AsInt(-1);
            var location = ToGeoPoint(point.Prop("geometry").Prop("coordinates"));
            if (inputIndex >= 0 && location.HasValue) waypoints[inputIndex] = location.Value;
        }

        var stepsByLeg = new Dictionary<int, List<RouteStep>>();
        // Maneuvers without a legIndex fall into leg 0, and steps keep the reply's order within
        // each leg.
        foreach (var maneuver in features.Where(f => f.Prop("properties").Prop("type").AsString() == "ManeuverPoint"))
        {
            var maneuverProperties = maneuver.Prop("properties");
            var legIndex = maneuverProperties.Prop("routePathPoint").Prop("legIndex").AsInt(0);
            var instruction = maneuverProperties.Prop("instruction");
            var text = instruction.Prop("text").AsString() ?? "Continue";
            var distance = maneuverProperties.Prop("distanceInMeters").AsDouble(0d);
            var duration = TimeSpan.FromSeconds(maneuverProperties.Prop("durationInSeconds").AsDouble(0d));
            var location = ToGeoPoint(maneuver.Prop("geometry").Prop("coordinates"));
            if (!stepsByLeg.TryGetValue(legIndex, out var steps)) stepsByLeg[legIndex] = steps = [];
            steps.Add(new RouteStep(text, distance, duration, location, instruction.Prop("maneuverType").AsString()));
        }

        var legs = new List<SegmentLeg>();
        var legOrder = 0;
        foreach (var leg in properties.Prop("legs").Items())
        {
            // When routePathRange.legIndex is missing, the leg's position in the legs array is
            // used instead.
            var legIndex = leg.Prop("routePathRange").Prop("legIndex").AsInt(legOrder);
            // With traffic on, the traffic duration is preferred and the plain duration is the
            // fallback; when both are missing the duration is zero.
            var durationSeconds = useTraffic
                ? leg.Prop("durationTrafficInSeconds").AsDouble(leg.Prop("durationInSeconds").AsDouble(0d))
                : leg.Prop("durationInSeconds").AsDouble(0d);
            // A legIndex beyond the available lines gives an empty path and null endpoints, unless
            // the waypoints below supply them.
            var path = legIndex < legPaths.Count ? legPaths[legIndex] : [];
            GeoPoint? start = path.Count > 0 ? path[0] : null;
            GeoPoint? end = path.Count > 0 ? path[^1] : null;
            // Endpoints prefer waypoint locations by leg position, so leg 0 runs from waypoint 0
            // to 1 and leg 1 from 1 to 2; the path's own ends are the fallback.
            if (waypoints.TryGetValue(legOrder, out var startWaypoint)) start = startWaypoint;
            if (waypoints.TryGetValue(legOrder + 1, out var endWaypoint)) end = endWaypoint;
            legs.Add(new SegmentLeg(
                leg.Prop("distanceInMeters").AsDouble(0d),
                TimeSpan.FromSeconds(durationSeconds),
                stepsByLeg.TryGetValue(legIndex, out var legSteps) ? legSteps : [],
                start,
                end));
            legOrder++;
        }

        var points = new List<GeoPoint>();
        foreach (var section in legPaths)
        {
            // Consecutive leg lines share their joining point, so a matching first point is
            // skipped; for example, [A,B] and [B,C] merge to [A,B,C].
            var skip = points.Count > 0 && section.Count > 0 && points[^1] == section[0] ? 1 : 0;
            points.AddRange(section.Skip(skip));
        }
        // The order is the identity sequence 0 to stopCount-1, since stops are sent and kept in
        // input order.
        return new SegmentResult(Enumerable.Range(0, stopCount).ToList(), legs, points, warnings);
    }

    internal static GeoPoint? ToGeoPoint(JsonElement? coordinates)
    {
        var longitude = coordinates.Item(0);
        var latitude = coordinates.Item(1);
        // A coordinate array with fewer than two entries yields null.
        if (longitude is null || latitude is null) return null;
        // A missing number reads as 0, and a point that fails IsValid is reported as null rather
        // than returned.
        var point = new GeoPoint(latitude.AsDouble(0d), longitude.AsDouble(0d));
        return point.IsValid ? point : null;
    }

    private async Task<List<RouteStop>> EnsureLocationsAsync(IReadOnlyList<RouteStop> stops, RouteOptions options, CancellationToken cancellationToken)
    {
        var located = new List<RouteStop>(stops.Count);
        // The cache lives for one call and ignores case, so an address repeated within one request
        // is geocoded only once.
        var cache = new Dictionary<string, GeoPoint>(StringComparer.OrdinalIgnoreCase);
        foreach (var stop in stops)
        {
            // Stops that already have coordinates pass through unchanged and cost no geocoding
            // call.
            if (stop.Location is not null) { located.Add(stop); continue; }
            if (!cache.TryGetValue(stop.Address, out var point))
            {
                try
                {
                    point = await GeocodeAsync(stop.Address, options, cancellationToken).ConfigureAwait(false);
                }
                catch (RoutingException exception) when (exception is not ProviderNotConfiguredException)
                {
                    // The address is added to the message, and the status code and inner exception
                    // are kept. Not-configured errors skip this wrapping and propagate as they
                    // are.
                    throw new RoutingException("Could not locate \"" + stop.Address + "\": " + exception.Message, Provider, exception.StatusCode, exception);
                }
                cache[stop.Address] = point;
            }
            // The with expression makes a copy carrying the new Location; the caller's stop list
            // is not modified.
            located.Add(stop with { Location = point });
        }
        return located;
    }

    private HttpRequestMessage CreateRequest(HttpMethod method, string url, string language)
    {
        var key = _credentials.Get(CredentialNames.AzureMapsKey);
        if (string.IsNullOrWhiteSpace(key)) throw new ProviderNotConfiguredException(Provider);
        // The key is trimmed so surrounding whitespace in the stored value is not sent in the
        // header.
        var request = new HttpRequestMessage(method, url) { Headers = { { "subscription-key", key.Trim() } } };
        // TryAddWithoutValidation avoids an exception when the language value does not fit the
        // header grammar.
        request.Headers.TryAddWithoutValidation("Accept-Language", language);
        return request;
    }

    private static string? ReadError(JsonElement root)
    {
        var error = root.Prop("error");
        var message = error.Prop("message").AsString();
        var code = error.Prop("code").AsString();
        // Message and code combine as "message (code)"; with no message, the code alone is
        // returned, which may be null.
        return string.IsNullOrWhiteSpace(message) ? code : message + (string.IsNullOrWhiteSpace(code) ? "" : " (" + code + ")");
    }
}
