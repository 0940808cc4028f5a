using System.Text.Json.Serialization;

namespace DeliveryRouting.Core.Models;

/// <summary>
/// A location worth naming once and reusing — typically a depot whose address is awkward to type out
/// again each morning — stored locally so the route form's start and end dropdowns offer it without
/// retyping.
///
/// <para>Coordinates sit alongside the address text because the geocoder can rank two different
/// places identically for the same text, and saving just the text lets the next recalculation
/// quietly resolve to the wrong one. Holding the exact point a search returned pins it for good.</para>
/// </summary>
public sealed class SavedLocation
{
    /// <summary>Stable identity for edit/delete, independent of whatever the name is later changed to.</summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");

    /// <summary>How it appears in the dropdown and in any direction header it's used for.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Free text handed to providers that geocode on their own. Can disagree with the pair below —
    /// the pair is what was actually picked, this is just what to show.
    /// </summary>
    public string Address { get; set; } = string.Empty;

    /// <summary>Both are set, or neither is (a location typed rather than picked from a match).</summary>
    public double? Latitude { get; set; }

    /// <summary>
    /// Must be set together with Latitude. If either one is null, Location is null and the Address
    /// text is used instead.
    /// </summary>
    public double? Longitude { get; set; }

    /// <summary>
    /// Pre-selected for the start and end of a new route. The store keeps at most one of these set.
    /// </summary>
    public bool IsDefault { get; set; }

    /// <summary>Null when nothing was pinned or the pair is out of range — fall back to <see cref="Address"/>.</summary>
    [JsonIgnore]
    public GeoPoint? Location =>
        Latitude is { } lat && Longitude is { } lon && new GeoPoint(lat, lon) is { IsValid: true } point
            ? point
            : null;

    /// <summary>
    /// Name over address, because the address line — not the name — is what looks like a wrong match
    /// at a glance. Falls back to the bare address when unnamed or when the name repeats it.
    /// </summary>
    [JsonIgnore]
    public string DisplayText => string.IsNullOrWhiteSpace(Name) || Name == Address
        ? Address
        : $"{Name} — {Address}";

    /// <summary>Copy for an edit dialog, so dismissing it leaves the stored record untouched.</summary>
    public SavedLocation Clone() => new()
    {
        Id = Id,
        Name = Name,
        Address = Address,
        Latitude = Latitude,
        Longitude = Longitude,
        IsDefault = IsDefault
    };

    /// <summary>
    /// Returns DisplayText, so any list that shows items through ToString gets the same "Name —
    /// Address" form. An empty name, or one equal to the address, shows the address only.
    /// </summary>
    public override string ToString() => DisplayText;
}
