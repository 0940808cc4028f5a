using System.ComponentModel;

namespace DeliveryRouting.Core.Models;

/// <summary>A single drop-off: an address, optionally resolved to coordinates.</summary>
/// <remarks>
/// <see cref="Latitude"/>/<see cref="Longitude"/> are cached coordinates for
/// <see cref="Address"/>. When both are set and valid, the stop is placed from them
/// without geocoding the address.
/// </remarks>
public sealed class Delivery
{
    /// <summary>
    /// Each instance gets a new 32-hex-digit identifier unless one is set during initialisation.
    /// </summary>
    [Browsable(false)]
    public string Id { get; init; } = Guid.NewGuid().ToString("N");

    public string Name { get; set; } = string.Empty;

    public string Address { get; set; } = string.Empty;

    public string? Notes { get; set; }

    /// <summary>Cached latitude for <see cref="Address"/>.</summary>
    public double? Latitude { get; set; }

    /// <summary>Cached longitude for <see cref="Address"/>.</summary>
    public double? Longitude { get; set; }

    /// <summary>
    /// Coordinates derived from <see cref="Latitude"/>/<see cref="Longitude"/>, or <c>null</c> when
    /// either value is missing or <see cref="GeoPoint.IsValid"/> is <c>false</c>.
    /// </summary>
    [Browsable(false)]
    public GeoPoint? Location =>
        Latitude is { } lat && Longitude is { } lon && new GeoPoint(lat, lon) is { IsValid: true } point
            ? point
            : null;

    /// <summary>
    /// Falls back to the address when the name is empty or whitespace.
    /// </summary>
    [Browsable(false)]
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Address : Name;
}
