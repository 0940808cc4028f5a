using DeliveryRouting.Core.Models;

namespace DeliveryRouting.Core.Abstractions;

/// <summary>
/// The seam between "where is this stop and how long does this leg take" and the concrete HTTP backends:
/// a stable contract up front, one typed implementation per backend behind it.
///
/// <para>Callers — the planner, the UI — only ever ask for a segment or a geocode and get normalised
/// results back, which is what lets the providers be swapped or compared without any caller knowing
/// which endpoint shape is in play.</para>
/// </summary>
public interface IRoutingProvider
{
    /// <summary>
    /// The enum key used both by the catalog lookup and by RouteResult.Provider on the routes this
    /// backend produces.
    /// </summary>
    MapProvider Provider { get; }

    /// <summary>Display name for the UI, e.g. "Google".</summary>
    string DisplayName { get; }

    /// <summary>
    /// Describes what this backend supports. Check it before relying on anything beyond geocoding
    /// and single-leg calculation.
    /// </summary>
    ProviderCapabilities Capabilities { get; }

    /// <summary>
    /// False when this provider's credentials aren't supplied.
    /// </summary>
    bool IsConfigured { get; }

    /// <summary>
    /// Resolves a free-text address to coordinates.
    /// </summary>
    Task<GeoPoint> GeocodeAsync(string address, RouteOptions options, CancellationToken cancellationToken);

    /// <summary>
    /// Computes one leg from origin to destination.
    /// </summary>
    Task<SegmentResult> CalculateSegmentAsync(SegmentRequest request, CancellationToken cancellationToken);
}
