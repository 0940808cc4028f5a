using DeliveryRouting.Core.Models;

namespace DeliveryRouting.WinForms.Infrastructure;

/// <summary>
/// User state round tripped through a JSON file. The provider, units, and avoidance toggles are
/// saved here; API keys live in the protected credential store, never here.
/// </summary>
public sealed class UserSettings
{
    /// <summary>
    /// Address text of the start point field.
    /// </summary>
    public string StartAddress { get; set; } = string.Empty;

    /// <summary>
    /// Address text of the end point field.
    /// </summary>
    public string EndAddress { get; set; } = string.Empty;

    /// <summary>
    /// Whether the route ends back at the start.
    /// </summary>
    public bool ReturnToStart { get; set; } = true;

    /// <summary>
    /// Whether the directions window lets the service reorder stops.
    /// </summary>
    public bool OptimizeOrder { get; set; } = true;

    /// <summary>
    /// Whether routing uses current traffic rather than typical traffic.
    /// </summary>
    public bool UseTraffic { get; set; } = true;

    /// <summary>
    /// Whether routing avoids tolls.
    /// </summary>
    public bool AvoidTolls { get; set; }

    /// <summary>
    /// Whether routing avoids highways.
    /// </summary>
    public bool AvoidHighways { get; set; }

    /// <summary>
    /// Whether routing avoids ferries.
    /// </summary>
    public bool AvoidFerries { get; set; }

    /// <summary>
    /// Display unit of distances.
    /// </summary>
    public DistanceUnit? Units { get; set; }

    /// <summary>
    /// Provider selected at last exit.
    /// </summary>
    public string? Provider { get; set; }

    /// <summary>
    /// The saved list of deliveries, in the order the operator put them.
    /// </summary>
    public List<Delivery> Deliveries { get; set; } = new();

    /// <summary>
    /// The id of the named start point last chosen; its address appears in
    /// <see cref="StartAddress"/>.
    /// </summary>
    public string? StartLocationId { get; set; }

    /// <summary>
    /// Whether directions open as the long Markdown document or plain stops text.
    /// </summary>
    public bool DirectionsAsMarkdown { get; set; } = true;
}
