namespace DeliveryRouting.Core.Models;

/// <summary>
/// One turn-by-turn instruction along a leg, normalised across providers.
///
/// <para>Providers surface a per-step instruction string, distance and duration, though they name the
/// fields differently. Keeping a single shape here means the directions renderer doesn't need to know
/// which backend produced them.</para>
///
/// <para>Two optional extras are carried: <see cref="Location"/>, the position of the step, and
/// <see cref="Maneuver"/> — the machine-readable manoeuvre type, which lets a formatter pick the right
/// icon or wording without parsing prose.</para>
/// </summary>
public sealed record RouteStep(
    string Instruction,
    double DistanceMeters,
    TimeSpan Duration,
    GeoPoint? Location,
    string? Maneuver);
