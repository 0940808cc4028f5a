using DeliveryRouting.Core.Models;

namespace DeliveryRouting.Core.Abstractions;

/// <summary>
/// The orchestration layer: turns a stops list plus options into a <see cref="RouteResult"/> by
/// selecting the provider via the catalog and chaining its segment calculations.
/// </summary>
public interface IRoutePlanner
{
    /// <summary>
    /// Computes a full route over the stops of <paramref name="request"/>.
    ///
    /// <para>Progress is reported as a plain string, since callers only display it.</para>
    /// </summary>
    Task<RouteResult> PlanAsync(MapProvider provider, RouteRequest request, IProgress<string>? progress, CancellationToken cancellationToken);
}
