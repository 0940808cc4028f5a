/*
 * Turns a route request into a planned route for one map provider. The stop list is built from the
 * request (start, deliveries, optional end). When local ordering is needed, any stop without
 * coordinates is geocoded first, then reordered by the injected optimizer. The ordered list is
 * sent to the provider in overlapping chunks, and each chunk's legs and path are stitched into one
 * result. A single warnings list is threaded through every step and returned, with duplicate
 * segment warnings dropped.
 */
using DeliveryRouting.Core.Abstractions;
using DeliveryRouting.Core.Exceptions;
using DeliveryRouting.Core.Models;
using Microsoft.Extensions.Logging;

namespace DeliveryRouting.Core.Services;

/// <summary>
/// Orchestrates planning for all map providers:
/// <list type="number">
/// <item>Optimise the visiting order when requested, natively by the provider where it can, otherwise by straight-line distance.</item>
/// <item>Before straight-line optimisation, geocode any stop that is missing coordinates (bounded concurrency, deduplicated).</item>
/// <item>Calculate driving directions in provider-sized segments.</item>
/// </list>
/// </summary>
public sealed partial class RoutePlanner : IRoutePlanner
{
    /// <summary>
    /// Global cap on deliveries in one request. Providers may allow fewer per segment (see
    /// <see cref="ProviderCapabilities.MaxStopsPerRequest"/>); more stops are chained into sequential legs.
    /// </summary>
    public const int MaxDeliveries = 500;

    /// <summary>
    /// Size of the semaphore in GeocodeMissingAsync: at most four geocode calls to the provider are
    /// in flight at once.
    /// </summary>
    private const int GeocodeConcurrency = 4;

    private readonly IMapProviderCatalog _catalog;
    private readonly IRouteOptimizer _optimizer;
    private readonly ILogger<RoutePlanner> _logger;

    public RoutePlanner(IMapProviderCatalog catalog, IRouteOptimizer optimizer, ILogger<RoutePlanner> logger)
    {
        _catalog = catalog;
        _optimizer = optimizer;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<RouteResult> PlanAsync(
        MapProvider provider,
        RouteRequest request,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        Validate(request);

        var routing = _catalog.GetRoutingProvider(provider);
        if (!routing.IsConfigured)
        {
            throw new ProviderNotConfiguredException(provider);
        }

        var capabilities = routing.Capabilities;
        var stops = BuildStops(request);
        var warnings = new List<string>();
        // Floors the per-request limit at 2 (a start and an end), so the segment size in
        // CalculateSegmentsAsync is at least 1 and its loop always advances.
        var maxStops = Math.Max(2, capabilities.MaxStopsPerRequest);
        var wantsOptimization = request.Options.OptimizeOrder && request.Deliveries.Count > 1;
        // Native ordering needs a fixed end, provider support, and all stops in one request, since
        // a single request is the only place the provider could reorder them.
        var useNativeOptimization = wantsOptimization
            && request.HasFixedEnd
            && capabilities.SupportsWaypointOptimization
            && stops.Count <= maxStops;

        // Native optimisation only reorders intermediate waypoints, so with a movable end point (or a route
        // too large for one request) we order the stops ourselves.
        string? optimizationMethod = null;
        // Option warnings go in first, so they lead the returned list ahead of the optimisation
        // notice and any segment warnings.
        AddCapabilityWarnings(routing, request.Options, warnings);
        _logger.LogInformation(
            "Planning route with {Provider}: {StopCount} stops, optimize={Optimize}, native={Native}",
            provider, stops.Count, wantsOptimization, useNativeOptimization);

        if (wantsOptimization && !useNativeOptimization)
        {
            progress?.Report("Locating stops…");
            // Geocoding must come first: the optimizer reads every stop's Location, and stops from
            // addresses alone have none yet.
            stops = await GeocodeMissingAsync(routing, stops, request.Options, cancellationToken).ConfigureAwait(false);

            progress?.Report("Optimising stop order…");
            // The null-forgiving access relies on GeocodeMissingAsync having given every stop a
            // location; stops that already had one are kept as they were.
            var points = stops.Select(stop => stop.Location!.Value).ToList();
            var order = _optimizer.Optimize(points, request.HasFixedEnd);
            // ToList runs before the assignment, so the lambda still indexes the geocoded list
            // that the optimizer's indices refer to.
            stops = order.Select(i => stops[i]).ToList();
            optimizationMethod = "Straight-line (nearest-neighbour + 2-opt)";
            warnings.Add(BuildLocalOptimizationNotice(routing, request, stops.Count, maxStops));
        }

        if (useNativeOptimization)
        {
            optimizationMethod = routing.DisplayName + " waypoint optimisation";
        }

        var result = await CalculateSegmentsAsync(
                routing, stops, request.Options, useNativeOptimization, maxStops, warnings,
                optimizationMethod, progress, cancellationToken)
            .ConfigureAwait(false);

        _logger.LogInformation(
            "Route planned with {Provider}: {Legs} legs, {DistanceKm:0.0} km, {Duration}",
            provider, result.Legs.Count, result.TotalDistanceMeters / 1000d, result.TotalDuration);

        return result;
    }

    /// <summary>Builds the ordered stop list: start first, deliveries in given order, end last.</summary>
    internal static List<RouteStop> BuildStops(RouteRequest request)
    {
        // Start and end share this trimmed address, and the end also reuses StartLocation when
        // returning to start.
        var startAddress = request.StartAddress.Trim();
        var startLabel = string.IsNullOrWhiteSpace(request.StartName) ? null : request.StartName.Trim();
        var stops = new List<RouteStop>(request.Deliveries.Count + 2)
        {
            new(StopKind.Start, startLabel ?? "Start", startAddress, null, request.StartLocation),
        };

        foreach (var delivery in request.Deliveries)
        {
            stops.Add(new RouteStop(StopKind.Delivery, delivery.DisplayName, delivery.Address.Trim(), delivery, delivery.Location));
        }

        if (request.ReturnToStart)
        {
            // For example, StartName "Depot" gives the label "Return to Depot"; with no start name
            // it is "Return to start".
            var endLabel = startLabel is null ? "Return to start" : "Return to " + startLabel;
            stops.Add(new RouteStop(StopKind.End, endLabel, startAddress, null, request.StartLocation));
        }
        else if (!string.IsNullOrWhiteSpace(request.EndAddress))
        {
            // A separate end is known only by its address, so it starts without coordinates and
            // relies on geocoding or the provider's leg data.
            stops.Add(new RouteStop(StopKind.End, "End", request.EndAddress.Trim(), null, null));
        }

        return stops;
    }

    private static void AddCapabilityWarnings(
        IRoutingProvider routing, RouteOptions options, List<string> warnings)
    {
        // Each requested option the provider lacks adds one warning; the option is still passed
        // along in RouteOptions unchanged.
        var capabilities = routing.Capabilities;
        if (options.AvoidTolls && !capabilities.SupportsAvoidTolls)
        {
            warnings.Add(routing.DisplayName + " cannot avoid toll roads; this option was ignored.");
        }

        if (options.AvoidHighways && !capabilities.SupportsAvoidHighways)
        {
            warnings.Add(routing.DisplayName + " cannot avoid highways; this option was ignored.");
        }

        if (options.AvoidFerries && !capabilities.SupportsAvoidFerries)
        {
            warnings.Add(routing.DisplayName + " cannot avoid ferries; this option was ignored.");
        }

        if (options.UseTraffic && !capabilities.SupportsTraffic)
        {
            warnings.Add(routing.DisplayName + " does not provide traffic-aware times; durations are typical-traffic estimates.");
        }
    }

    private static string BuildLocalOptimizationNotice(
        IRoutingProvider routing, RouteRequest request, int stopCount, int maxStops)
    {
        // The first applicable reason wins: missing provider support, then a movable end, then
        // size. For example, 30 stops against a 25-stop limit reads "30 stops exceeds the 25-stop
        // limit of …".
        var reason = !routing.Capabilities.SupportsWaypointOptimization
            ? routing.DisplayName + " does not optimise stop order"
            : !request.HasFixedEnd
                ? "the route has no fixed end point"
                : $"{stopCount} stops exceeds the {maxStops}-stop limit of {routing.DisplayName}";

        return "Stop order was optimised using straight-line distances because " + reason +
               ". Driving distances may not be minimal.";
    }

    private async Task<List<RouteStop>> GeocodeMissingAsync(
        IRoutingProvider routing,
        List<RouteStop> stops,
        RouteOptions options,
        CancellationToken cancellationToken)
    {
        // One pending task per unique address, so repeated addresses cost one request.
        var pending = new Dictionary<string, Task<GeoPoint>>(StringComparer.OrdinalIgnoreCase);
        // All pending tasks are awaited before the method leaves, so the semaphore is not disposed
        // while a task still holds it.
        using var throttle = new SemaphoreSlim(GeocodeConcurrency);

        foreach (var stop in stops)
        {
            // Addresses are compared case-insensitively, so "1 Main St" and "1 MAIN ST" share one
            // request; stops that already have a location are skipped.
            if (stop.Location is null && !pending.ContainsKey(stop.Address))
            {
                pending[stop.Address] = GeocodeThrottledAsync(routing, stop.Address, options, throttle, cancellationToken);
            }
        }

        // If any lookup fails, the await rethrows and no partial list is returned; WhenAll still
        // waits for every task to finish.
        await Task.WhenAll(pending.Values).ConfigureAwait(false);

        var located = new List<RouteStop>(stops.Count);
        foreach (var stop in stops)
        {
            // Every task has completed here, so Result does not block. The with-copy leaves the
            // caller's stop records untouched.
            located.Add(stop.Location is null ? stop with { Location = pending[stop.Address].Result } : stop);
        }

        return located;
    }

    private async Task<GeoPoint> GeocodeThrottledAsync(
        IRoutingProvider routing,
        string address,
        RouteOptions options,
        SemaphoreSlim throttle,
        CancellationToken cancellationToken)
    {
        // If cancellation fires while waiting, the throw happens before the try, so no slot is
        // released that was never taken.
        await throttle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var point = await routing.GeocodeAsync(address, options, cancellationToken).ConfigureAwait(false);
            _logger.LogDebug("Geocoded stop with {Provider}", routing.Provider);
            return point;
        }
        catch (RoutingException ex) when (ex is not ProviderNotConfiguredException)
        {
            throw new RoutingException(
                "Could not locate \"" + address + "\": " + ex.Message,
                routing.Provider,
                ex.StatusCode,
                ex);
        }
        finally
        {
            throttle.Release();
        }
    }

    private static async Task<RouteResult> CalculateSegmentsAsync(
        IRoutingProvider routing,
        List<RouteStop> stops,
        RouteOptions options,
        bool optimizeNatively,
        int maxStops,
        List<string> warnings,
        string? optimizationMethod,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        var orderedStops = new List<RouteStop>(stops.Count);
        var legs = new List<RouteLeg>(stops.Count - 1);
        var path = new List<GeoPoint>();

        var segmentSize = maxStops - 1; // segments overlap by one stop
        // Example: maxStops 25 gives segments of 24 legs. Fifty stops (49 legs) make three
        // segments covering stops 0–24, 24–48 and 48–49.
        var segmentCount = (int)Math.Ceiling((stops.Count - 1) / (double)segmentSize);
        var segmentNumber = 0;

        for (var startIndex = 0; startIndex < stops.Count - 1; startIndex += segmentSize)
        {
            // Cancellation is checked before each provider call, so a long chain can stop between
            // segments.
            cancellationToken.ThrowIfCancellationRequested();
            segmentNumber++;

            var status = segmentCount > 1
                ? $"Calculating directions (part {segmentNumber} of {segmentCount})…"
                : "Calculating directions…";
            progress?.Report(status);

            var count = Math.Min(maxStops, stops.Count - startIndex);
            var segmentStops = stops.GetRange(startIndex, count);
            // Reordering is asked for only with more than three stops, meaning at least two
            // intermediate waypoints. The native flag is set only when the whole route fits in
            // this one segment.
            var request = new SegmentRequest(segmentStops, options, OptimizeIntermediates: optimizeNatively && count > 3);

            var segment = await routing.CalculateSegmentAsync(request, cancellationToken).ConfigureAwait(false);
            var segmentOrder = ApplyOrder(segment, segmentStops, routing.Provider);

            AppendSegment(segment, segmentOrder, orderedStops, legs, path);

            // Segments often repeat the same notice, so only warnings not already present (by
            // string equality) are appended.
            foreach (var warning in segment.Warnings.Where(w => !warnings.Contains(w)))
            {
                warnings.Add(warning);
            }
        }

        return new RouteResult
        {
            Provider = routing.Provider,
            Stops = orderedStops,
            Legs = legs,
            Path = path,
            Warnings = warnings,
            Options = options,
            OptimizationMethod = optimizationMethod,
        };
    }

    /// <summary>Validates and reorders a segment's stops, surfacing geocoded coordinates.</summary>
    private static List<RouteStop> ApplyOrder(
        SegmentResult segment, List<RouteStop> segmentStops, MapProvider provider)
    {
        // The order must be a permutation of the segment's indices with first and last fixed. A
        // wrong-length order fails the first check, which short-circuits before the [0] and [^1]
        // reads.
        var validOrder = segment.StopOrder.Count == segmentStops.Count
            && segment.StopOrder.Distinct().Count() == segmentStops.Count
            && segment.StopOrder.All(i => i >= 0 && i < segmentStops.Count)
            && segment.StopOrder[0] == 0
            && segment.StopOrder[^1] == segmentStops.Count - 1;
        if (!validOrder)
        {
            throw new RoutingException(
                "The provider returned an invalid stop order.", provider);
        }

        // One leg is expected between each adjacent pair; AppendSegment and the coordinate loop
        // below index legs and stops on that basis.
        if (segment.Legs.Count != segmentStops.Count - 1)
        {
            throw new RoutingException(
                $"The provider returned {segment.Legs.Count} legs for {segmentStops.Count} stops.", provider);
        }

        var ordered = segment.StopOrder.Select(i => segmentStops[i]).ToList();

        // Surface the coordinates the provider derived for address-given stops.
        for (var i = 0; i < segment.Legs.Count; i++)
        {
            var leg = segment.Legs[i];
            // Leg i runs from ordered[i] to ordered[i + 1], so its start and end points fill
            // coordinates that those stops lack.
            if (ordered[i].Location is null && leg.Start is { } start)
            {
                ordered[i] = ordered[i] with { Location = start };
            }

            if (ordered[i + 1].Location is null && leg.End is { } end)
            {
                ordered[i + 1] = ordered[i + 1] with { Location = end };
            }
        }

        return ordered;
    }

    private static void AppendSegment(
        SegmentResult segment,
        List<RouteStop> segmentOrder,
        List<RouteStop> orderedStops,
        List<RouteLeg> legs,
        List<GeoPoint> path)
    {
        // The first segment contributes the leading stop; later ones reuse the previous last stop.
        if (orderedStops.Count == 0)
        {
            // Only the first segment adds its leading stop; every later segment starts on the stop
            // that ended the previous one.
            orderedStops.Add(segmentOrder[0]);
        }
        else if (orderedStops[^1].Location is null)
        {
            // The shared stop is replaced only when the earlier copy had no coordinates, since
            // this segment's copy may have gained them from its first leg.
            orderedStops[^1] = segmentOrder[0];
        }

        for (var i = 0; i < segment.Legs.Count; i++)
        {
            var sourceLeg = segment.Legs[i];
            // Each leg starts from the stop actually recorded, including a replaced overlap stop,
            // so consecutive legs chain without gaps.
            var from = orderedStops[^1];
            var to = segmentOrder[i + 1];

            legs.Add(new RouteLeg(from, to, sourceLeg.DistanceMeters, sourceLeg.Duration, sourceLeg.Steps));
            orderedStops.Add(to);
        }

        // When the previous path ends exactly where this one begins, the first point is skipped so
        // the joint is not duplicated. Exact equality is required.
        var startAt = path.Count > 0 && segment.Path.Count > 0 && path[^1] == segment.Path[0] ? 1 : 0;
        path.AddRange(segment.Path.Skip(startAt));
    }
}
