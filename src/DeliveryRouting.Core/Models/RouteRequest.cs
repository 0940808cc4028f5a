namespace DeliveryRouting.Core.Models;

/// <summary>
/// User-supplied inputs for a route: where the courier starts and ends, every delivery stop, and the preferences for this run.
/// </summary>
public sealed class RouteRequest
{
    /// <summary>Required street address of the starting point (courier's current location or warehouse).</summary>
    public required string StartAddress { get; init; }

    /// <summary>Already-known location of the starting point.</summary>
    public GeoPoint? StartLocation { get; init; }

    /// <summary>Optional friendly label for the start point shown to the driver (for example "Downtown warehouse").</summary>
    public string? StartName { get; init; }

    /// <summary>Optional street address of the ending point.</summary>
    public string? EndAddress { get; init; }

    /// <summary>When <see langword="true"/> the route becomes a closed tour that returns to the starting point.</summary>
    public bool ReturnToStart { get; init; }

    /// <summary>Every drop-off.</summary>
    public required IReadOnlyList<Delivery> Deliveries { get; init; }

    /// <summary>Global toggles applied to optimization, network routing, and distance reporting.</summary>
    public RouteOptions Options { get; init; } = new();

    /// <summary>
    /// Whether an ending point is available at all: either <see cref="ReturnToStart"/> is on or <see cref="EndAddress"/> is non-empty.
    /// </summary>
    public bool HasFixedEnd => ReturnToStart || !string.IsNullOrWhiteSpace(EndAddress);
}
