/*
 * Geocodes addresses and calculates multi-stop driving segments over an HTTP directions API
 * authorised with bearer tokens. CalculateSegmentAsync splits the stops into consecutive legs and
 * runs up to four leg requests at once through a shared semaphore. ParseDirections parses each
 * leg, and the paths are stitched together without repeating the point where legs meet. Every
 * request goes through SendAsync, which gets a token on each attempt and, after a first 401,
 * invalidates it and retries once. A departure time becomes a query fragment appended to every leg
 * URL; a time that is not in the future is dropped with a warning.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using DeliveryRouting.Core.Abstractions;
using DeliveryRouting.Core.Exceptions;
using DeliveryRouting.Core.Models;
using DeliveryRouting.Providers.Common;
using Microsoft.Extensions.Logging;

namespace DeliveryRouting.Providers.Apple;

/// <summary>
/// Apple Maps Server API (v1) provider.
/// </summary>
/// <remarks>
/// <para>Authentication uses a server access token supplied by the token service as a Bearer
/// token. After a 401 the token is invalidated and the request is retried once.</para>
///
/// <para>Reference: https://developer.apple.com/documentation/applemapsserverapi</para>
/// <list type="bullet">
///   <item>GET /v1/geocode?q={address}&amp;lang={lang}</item>
///   <item>GET /v1/directions?origin=ADDRESS&amp;destination=ADDRESS&amp;transportType=Automobile
///         &amp;requestsAlternateRoutes=false&amp;lang=&amp;avoid=Tolls&amp;departureDate=</item>
/// </list>
/// <para>Directions returns a single route per request; consecutive legs are requested
/// concurrently (throttled) and merged into one path.</para>
/// </remarks>
public sealed class AppleRoutingProvider : IRoutingProvider
{
    /// <summary>
    /// Name under which SendAsync asks the factory for its HTTP client.
    /// </summary>
    public const string HttpClientName = "Apple";

    internal const string DirectionsUrl = "https://maps-api.apple.com/v1/directions";
    internal const string GeocodeUrl = "https://maps-api.apple.com/v1/geocode";

    /// <summary>
    /// Caps the directions requests in flight for one segment; for example, 10 stops give 9 legs,
    /// of which at most 4 run at the same time.
    /// </summary>
    private const int LegConcurrency = 4;

    /// <summary>
    /// Waypoint optimization is off, which matches CalculateSegmentAsync returning the stops in
    /// their given order; tolls are the only avoidance, added by BuildDirectionsUrl.
    /// </summary>
    private static readonly ProviderCapabilities DefaultCapabilities = new(
        MaxStopsPerRequest: 1000,
        SupportsWaypointOptimization: false,
        SupportsAvoidTolls: true,
        SupportsAvoidHighways: false,
        SupportsAvoidFerries: false,
        SupportsTraffic: false);

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IAppleTokenService _tokens;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<AppleRoutingProvider> _logger;

    public AppleRoutingProvider(
        IHttpClientFactory httpClientFactory,
        IAppleTokenService tokens,
        TimeProvider timeProvider,
        ILogger<AppleRoutingProvider> logger)
    {
        _httpClientFactory = httpClientFactory;
        _tokens = tokens;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    public MapProvider Provider => MapProvider.Apple;

    public string DisplayName => "Apple Maps";

    public ProviderCapabilities Capabilities => DefaultCapabilities;

    public bool IsConfigured => _tokens.IsConfigured;

    public async Task<GeoPoint> GeocodeAsync(
        string address,
        RouteOptions options,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Both the address and the language are percent-escaped; only the first result's
        // coordinate is used, and if the lookup chain yields no coordinate the address counts as
        // not found.
        var url = $"{GeocodeUrl}?q={Uri.EscapeDataString(address)}&lang={Uri.EscapeDataString(options.Language)}";

        using var document = await SendAsync(url, cancellationToken).ConfigureAwait(false);
        var coordinate = document.RootElement.Prop("results").Item(0).Prop("coordinate").AsGeoPoint();
        if (coordinate is null)
        {
            throw new RoutingException(
                "Address not found.",
                Provider);
        }

        return coordinate.Value;
    }

    public async Task<SegmentResult> CalculateSegmentAsync(
        SegmentRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        if (request.Stops.Count < 2)
        {
            throw new ArgumentException("At least two stops are required.", nameof(request));
        }

        var warnings = new List<string>();
        // Computed once before the legs start, so all legs share the same departure fragment and a
        // past-time warning is added only once.
        var departure = DepartureParameter(request.Options, warnings);

        // For example, 3 stops give 2 legs: stop 0 to 1 and stop 1 to 2.
        var legCount = request.Stops.Count - 1;
        // The using statement disposes the semaphore only after WhenAll completes, since each leg
        // releases its slot in a finally block.
        using var throttle = new SemaphoreSlim(LegConcurrency);

        var tasks = Enumerable.Range(0, legCount)
            .Select(i => CalculateLegThrottledAsync(
                request.Stops[i],
                request.Stops[i + 1],
                request.Options,
                departure,
                throttle,
                cancellationToken))
            .ToArray();

        // WhenAll returns the results in leg order, whatever order they complete in; a single
        // failed leg fails the whole segment.
        var legs = await Task.WhenAll(tasks).ConfigureAwait(false);

        // Stitch the legs into one path. Coordinates are values (record equality), so the
        // end of one leg and the start of the next are detected by value.
        var path = new List<GeoPoint>();
        foreach (var leg in legs)
        {
            // If leg A ends at point P and leg B starts at P, B's first point is skipped so P
            // appears once; unequal points are both kept.
            var skip = path.Count > 0 && leg.Path.Count > 0 && path[^1] == leg.Path[0] ? 1 : 0;
            path.AddRange(leg.Path.Skip(skip));
        }

        _logger.LogDebug("Apple route: {Legs} legs, {Points} path points", legs.Length, path.Count);

        // StopOrder is the identity 0..n-1 because the stops are never reordered.
        return new SegmentResult(
            StopOrder: Enumerable.Range(0, request.Stops.Count).ToList(),
            Legs: legs.Select(l => l.Leg).ToList(),
            Path: path,
            Warnings: warnings);
    }

    // --- Parsing (internal so it can be tested without an HTTP round trip) ---

    internal static LegResult ParseDirections(JsonElement root)
    {
        // Only the first route is read, matching the requestsAlternateRoutes=false that
        // BuildDirectionsUrl sends.
        var route = root.Prop("routes").Item(0);
        if (route is null)
        {
            throw new RoutingException(
                "Apple Maps could not find a driving route between these stops.",
                MapProvider.Apple);
        }

        // steps and stepPaths are top-level arrays; the route points into steps through
        // stepIndexes, and each step points into stepPaths through its stepPathIndex.
        var steps = root.Prop("steps");
        var stepPaths = root.Prop("stepPaths");

        var legSteps = new List<RouteStep>();
        var path = new List<GeoPoint>();

        foreach (var indexElement in route.Prop("stepIndexes").Items())
        {
            // A step index that doesn't resolve to a step is skipped rather than failing the leg.
            var step = steps.Item(indexElement.AsInt(-1));
            if (step is null)
            {
                continue;
            }

            var pathIndex = step.Value.Prop("stepPathIndex").AsInt(-1);
            // Entries that cannot be read as coordinates are dropped from the step's points.
            var stepPoints = stepPaths.Item(pathIndex)
                .Items()
                .Select(p => p.AsGeoPoint())
                .Where(p => p is not null)
                .Select(p => p!.Value)
                .ToList();

            // Uses the same duplicate-junction rule as leg stitching, applied between consecutive
            // steps.
            var skip = path.Count > 0 && stepPoints.Count > 0 && path[^1] == stepPoints[0] ? 1 : 0;
            path.AddRange(stepPoints.Skip(skip));

            var instructions = step.Value.Prop("instructions").AsString();
            var distance = step.Value.Prop("distanceMeters").AsDouble();
            // A step with neither text nor distance is left out of the directions, although its
            // points are still in the path; one with a distance but blank text becomes "Continue".
            if (!string.IsNullOrWhiteSpace(instructions) || distance > 0)
            {
                legSteps.Add(new RouteStep(
                    Instruction: string.IsNullOrWhiteSpace(instructions) ? "Continue" : instructions,
                    DistanceMeters: distance,
                    Duration: TimeSpan.FromSeconds(step.Value.Prop("durationSeconds").AsDouble()),
                    Location: stepPoints.Count > 0 ? stepPoints[0] : null,
                    Maneuver: null));
            }
        }

        // When the response lacks endpoint coordinates, the first and last path points stand in;
        // with an empty path they stay null.
        var origin = root.Prop("origin").Prop("coordinate").AsGeoPoint()
                     ?? (path.Count > 0 ? path[0] : null);
        var destination = root.Prop("destination").Prop("coordinate").AsGeoPoint()
                          ?? (path.Count > 0 ? path[^1] : null);

        // The leg's distance and duration come from the route totals, not from summing the kept
        // steps.
        var leg = new SegmentLeg(
            DistanceMeters: route.Prop("distanceMeters").AsDouble(),
            Duration: TimeSpan.FromSeconds(route.Prop("durationSeconds").AsDouble()),
            Steps: legSteps,
            Start: origin,
            End: destination);

        return new LegResult(leg, path);
    }

    /// <summary>
    /// departure is either empty or an already escaped "&amp;departureDate=..." fragment, so it is
    /// appended as is and must come last.
    /// </summary>
    internal static string BuildDirectionsUrl(
        RouteStop from,
        RouteStop to,
        RouteOptions options,
        string departure)
    {
        var builder = new StringBuilder(DirectionsUrl);
        builder.Append("?origin=").Append(Uri.EscapeDataString(from.Query));
        builder.Append("&destination=").Append(Uri.EscapeDataString(to.Query));
        builder.Append("&transportType=Automobile&requestsAlternateRoutes=false");
        builder.Append("&lang=").Append(Uri.EscapeDataString(options.Language));

        if (options.AvoidTolls)
        {
            builder.Append("&avoid=Tolls");
        }

        builder.Append(departure);
        return builder.ToString();
    }

    // --- Internals ------------------------------------------------------------

    private string DepartureParameter(RouteOptions options, List<string> warnings)
    {
        // With no departure time, the fragment is empty and no departure parameter is sent.
        if (options.DepartureTime is not { } departure)
        {
            return string.Empty;
        }

        var now = _timeProvider.GetUtcNow();
        // A time exactly equal to now also counts as past.
        if (departure <= now)
        {
            warnings.Add("Departure time is in the past, so the current time was used.");
            return string.Empty;
        }

        // Converted to UTC with the invariant culture, so 14:30 at +02:00 becomes 12:30:00Z, and
        // then escaped.
        return "&departureDate=" + Uri.EscapeDataString(
            departure.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
    }

    private async Task<LegResult> CalculateLegThrottledAsync(
        RouteStop from,
        RouteStop to,
        RouteOptions options,
        string departure,
        SemaphoreSlim throttle,
        CancellationToken cancellationToken)
    {
        // The wait is cancellable and happens before the try, so a cancelled wait never reaches
        // the finally block and never releases a slot it didn't take.
        await throttle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var url = BuildDirectionsUrl(from, to, options, departure);
            using var document = await SendAsync(url, cancellationToken).ConfigureAwait(false);
            return ParseDirections(document.RootElement);
        }
        catch (RoutingException ex) when (
            ex.StatusCode == HttpStatusCode.NotFound ||
            ex.Message.Contains("could not find", StringComparison.OrdinalIgnoreCase))
        {
            throw new RoutingException(
                $"Apple Maps could not find a route from \"{from.Label}\" to \"{to.Label}\".",
                Provider,
                ex.StatusCode,
                ex);
        }
        finally
        {
            throttle.Release();
        }
    }

    private async Task<JsonDocument> SendAsync(string url, CancellationToken cancellationToken)
    {
        // Fails before any client or token is requested when credentials are missing.
        if (!_tokens.IsConfigured)
        {
            throw new ProviderNotConfiguredException(Provider);
        }

        var client = _httpClientFactory.CreateClient(HttpClientName);

        // The loop ends only by returning a document or by an exception; a 401 on the second
        // attempt fails the filter and propagates.
        for (var attempt = 1; ; attempt++)
        {
            // The token is fetched on every attempt, so the retry picks up a new one after
            // invalidation.
            var accessToken = await _tokens.GetServerAccessTokenAsync(cancellationToken)
                .ConfigureAwait(false);

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            try
            {
                return await ProviderHttp
                    .SendAsync(client, request, Provider, AppleTokenService.ReadError, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (RoutingException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized && attempt == 1)
            {
                // After invalidation the loop moves on to attempt 2 with a new token.
                _tokens.InvalidateServerAccessToken();
            }
        }
    }

    /// <summary>
    /// Pairs the leg summary with its point list, so CalculateSegmentAsync can stitch the paths
    /// while keeping the legs separate.
    /// </summary>
    internal sealed record LegResult(
        SegmentLeg Leg,
        IReadOnlyList<GeoPoint> Path);
}
