namespace DeliveryRouting.Core.Models;

/// <summary>
/// The providers planning a delivery route can run against: Google Maps, Azure Maps, MapQuest or Apple.
/// This enum keys the per-provider integrations behind one seam in the catalog (see <c>IMapProviderCatalog</c>).
/// </summary>
public enum MapProvider
{
    /// <summary>
    /// Member names appear verbatim in user-facing errors, so renaming one changes their messages.
    /// </summary>
    Google,
    AzureMaps,
    MapQuest,
    Apple
}
