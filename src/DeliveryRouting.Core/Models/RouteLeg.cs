namespace DeliveryRouting.Core.Models;

/// <summary>
/// The route between two consecutive stops: one provider request's worth of driving, plus its steps.
/// A complete route is a sequence of legs, so per-segment distance and duration (which the product needs)
/// falls out for free by summing them.
/// </summary>
public sealed record RouteLeg(
    RouteStop From,
    RouteStop To,
    double DistanceMeters,
    TimeSpan Duration,
    IReadOnlyList<RouteStep> Steps);
