using DeliveryRouting.Core.Models;

namespace DeliveryRouting.Core.Abstractions;

/// <summary>
/// Produces a self-contained HTML document that embeds one provider's interactive map,
/// driven by a <see cref="MapViewModel"/>.
/// </summary>
public interface IMapRenderer
{
    /// <summary>
    /// Lets GetMapRenderer pair this renderer with a result's RouteResult.Provider.
    /// </summary>
    MapProvider Provider { get; }

    Task<string> RenderAsync(MapViewModel model, CancellationToken cancellationToken);
}
