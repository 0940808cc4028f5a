using DeliveryRouting.Core.Models;

namespace DeliveryRouting.Core.Abstractions;

/// <summary>
/// Names locations so an address typed once — in practice, a depot — is stored and thereafter picked
/// from a dropdown instead of retyped for each route.
///
/// <para>A stored default just pre-selects a row that already exists, and a default whose row is later
/// deleted stops being one. Latitude and longitude are carried alongside the address text when the
/// location was picked from the geocoder, so a chosen match doesn't silently re-resolve to a
/// differently-ranked one on the next recalculation.</para>
/// <para>Every mutation raises <see cref="Changed"/> after it lands, so views that show the stored
/// locations can stay in step with each other.</para>
/// </summary>
public interface ISavedLocationStore
{
    /// <summary>All stored locations.</summary>
    IReadOnlyList<SavedLocation> GetAll();

    /// <summary>
    /// Looks up by Id rather than Name, because names can be edited after saving.
    /// </summary>
    SavedLocation? Find(string id);

    /// <summary>The start/end point pre-selected when the route form opens. Null when none is flagged,
    /// or the flagged one has since been deleted.</summary>
    SavedLocation? GetDefault();

    /// <summary>Inserts or overwrites a location.</summary>
    void Save(SavedLocation location);

    /// <summary>
    /// Deleting the default row also ends its default status, so GetDefault returns null
    /// afterwards.
    /// </summary>
    bool Delete(string id);

    /// <summary>Flags one location as default — only one can be — or clears the flag.</summary>
    void SetDefault(string? id);

    /// <summary>
    /// Listeners should re-read GetAll after it fires, not keep earlier lists.
    /// </summary>
    event EventHandler? Changed;
}
