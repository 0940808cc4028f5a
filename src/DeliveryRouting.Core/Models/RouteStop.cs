namespace DeliveryRouting.Core.Models;

/// <summary>
/// A single stop belonging to a <see cref="RouteResult"/>.
///
/// <para>A stop is what a provider actually routes between, so it carries the best location it has on hand:
/// a geocoded point when the address resolved cleanly, otherwise <c>null</c> with the raw
/// <see cref="Address"/> as a fallback for the provider to geocode itself. The original delivery is
/// carried alongside so renderers can show names, notes and recipients without re-reading the file.</para>
/// </summary>
/// <param name="Kind">Where in the sequence this stop sits.</param>
/// <param name="Label">Short display text for maps and directions (customer name, or "Start").</param>
/// <param name="Address">Plain-text address; used when no coordinates are known.</param>
/// <param name="Delivery">The source record; supplies name, address type and notes.</param>
/// <param name="Location">Geocoded position, or <c>null</c> if geocoding had not happened or failed.</param>
public sealed record RouteStop(
    StopKind Kind,
    string Label,
    string Address,
    Delivery Delivery,
    GeoPoint? Location)
{
    /// <summary>
    /// The best thing to hand a provider when placing this stop on a map: coordinates if known,
    /// otherwise the address text.
    /// </summary>
    public string Query => (Location?.ToString()) ?? Address;
}
