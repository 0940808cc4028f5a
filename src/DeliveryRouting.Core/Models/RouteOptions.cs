namespace DeliveryRouting.Core.Models;

/// <summary>Preferences applied to every routing run.</summary>
public sealed class RouteOptions
{
    /// <summary>Whether the order of the deliveries may be optimized.</summary>
    public bool OptimizeOrder { get; set; } = true;

    /// <summary>Whether traffic-aware travel times are used when available.</summary>
    public bool UseTraffic { get; set; } = true;

    /// <summary>Prefer routes that stay off toll roads.</summary>
    public bool AvoidTolls { get; set; }

    /// <summary>Prefer routes that stay off highways.</summary>
    public bool AvoidHighways { get; set; }

    /// <summary>Prefer staying off ferries.</summary>
    public bool AvoidFerries { get; set; }

    /// <summary>How distances are reported.</summary>
    public DistanceUnit Units { get; set; }

    /// <summary>Language code for any human-readable provider text.</summary>
    public string Language { get; set; } = "en-CA";

    /// <summary>Optional departure time for the route.</summary>
    public DateTimeOffset? DepartureTime { get; set; }
}
