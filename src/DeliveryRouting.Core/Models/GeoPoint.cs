using System.Globalization;

namespace DeliveryRouting.Core.Models;

/// <summary>A position in decimal degrees (WGS 84).</summary>
public readonly record struct GeoPoint(double Latitude, double Longitude)
{
    /// <summary>Latitude within -90..90 and longitude within -180..180 (NaN and infinities fall outside).</summary>
    public bool IsValid => Latitude is >= -90 and <= 90 && Longitude is >= -180 and <= 180;

    /// <summary>"latitude,longitude" in the invariant culture: the text a provider is handed as coordinates.</summary>
    public override string ToString() =>
        Latitude.ToString("R", CultureInfo.InvariantCulture) + "," + Longitude.ToString("R", CultureInfo.InvariantCulture);
}
