namespace DeliveryRouting.Core.Models;

/// <summary>
/// A calculated route, normalised across providers.
///
/// <para>This is the single exchange object between the routing layer, the map renderers, the directions
/// renderers and the UI: none of those need to know which provider the numbers came from. Headline totals
/// are derived from the legs rather than stored separately, so they can never disagree with them.</para>
/// </summary>
public sealed class RouteResult
{
    /// <summary>Which provider produced this route; renderers use it to choose map templates.</summary>
    public required MapProvider Provider { get; init; }

    /// <summary>Stops in visiting order, including start and end.</summary>
    public required IReadOnlyList<RouteStop> Stops { get; init; }

    /// <summary>One leg per pair of consecutive <see cref="Stops"/>.</summary>
    public required IReadOnlyList<RouteLeg> Legs { get; init; }

    /// <summary>Polyline across the whole route.</summary>
    public required IReadOnlyList<GeoPoint> Path { get; init; }

    /// <summary>Human summary of the stop ordering method.</summary>
    public string OptimizationMethod { get; init; }

    /// <summary>
    /// Summed from the legs on each read, so it can never drift from them; an empty leg list gives
    /// 0.
    /// </summary>
    public double TotalDistanceMeters => Legs.Sum(l => l.DistanceMeters);

    /// <summary>
    /// Sums ticks because TimeSpan has no Sum overload. For example, legs of 10 and 15 minutes give
    /// 25 minutes, and no legs give zero.
    /// </summary>
    public TimeSpan TotalDuration => TimeSpan.FromTicks(Legs.Sum(l => l.Duration.Ticks));

    /// <summary>Non-fatal issues worth surfacing, such as unlocated stops.</summary>
    public IReadOnlyList<string> Warnings { get; init; } = [];

    /// <summary>The options this route was computed with — renderers use it to label units and mode.</summary>
    public RouteOptions Options { get; init; } = new();

    /// <summary>
    /// Defaults to local time when the object is built, unless the initializer sets it.
    /// </summary>
    public DateTimeOffset CalculatedAt { get; init; } = DateTimeOffset.Now;
}
