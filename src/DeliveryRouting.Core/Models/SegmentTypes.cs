namespace DeliveryRouting.Core.Models;

/// <summary>A contiguous run of stops to be routed, together with the options to honour and whether the intermediate deliveries may be reordered.</summary>
public sealed record SegmentRequest(IReadOnlyList<RouteStop> Stops, RouteOptions Options, bool OptimizeIntermediates = false);

/// <summary>One leg of a segment's tour: driving distance, travel time, and the steps and end points for that leg.</summary>
public sealed record SegmentLeg(
    double DistanceMeters,
    TimeSpan Duration,
    IReadOnlyList<RouteStep> Steps,
    GeoPoint? Start,
    GeoPoint? End);

/// <summary>The tour found for a segment: the stop order, the per-leg metrics, the road path and any warnings.</summary>
public sealed record SegmentResult(
    IReadOnlyList<int> StopOrder,
    IReadOnlyList<SegmentLeg> Legs,
    IReadOnlyList<GeoPoint> Path,
    IReadOnlyList<string> Warnings);
