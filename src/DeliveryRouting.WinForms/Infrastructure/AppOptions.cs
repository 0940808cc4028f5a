using DeliveryRouting.Core.Models;

namespace DeliveryRouting.WinForms.Infrastructure;

/// <summary>
/// Application-level settings from <c>appsettings.json</c>. Nothing here is a credential; API keys
/// are entered in the application and held by <see cref="ProtectedCredentialStore"/>.
/// </summary>
public sealed class AppOptions
{
    /// <summary>
    /// Configuration section these options bind to.
    /// </summary>
    public const string SectionName = "App";

    /// <summary>
    /// Provider selected at startup.
    /// </summary>
    public MapProvider DefaultProvider { get; set; } = MapProvider.Google;

    /// <summary>
    /// Unit system selected at startup.
    /// </summary>
    public DistanceUnit DefaultUnits { get; set; }

    /// <summary>
    /// Locale handed to the map and to geocoding results.
    /// </summary>
    public string Language { get; set; } = "en-CA";

    /// <summary>
    /// Latitude of the initial map center.
    /// </summary>
    public double DefaultCenterLatitude { get; set; } = 43.6532;

    /// <summary>
    /// Longitude of the initial map center.
    /// </summary>
    public double DefaultCenterLongitude { get; set; } = -79.3832;

    /// <summary>
    /// Initial map center as a coordinate.
    /// </summary>
    public GeoPoint DefaultCenter => new(DefaultCenterLatitude, DefaultCenterLongitude);
}
