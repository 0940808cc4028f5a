using DeliveryRouting.Core.Models;

namespace DeliveryRouting.Core.Abstractions;

/// <summary>
/// The wiring layer the UI asks for "give me the renderer/provider for this choice":
/// <see cref="GetRoutingProvider"/> is what computes a route, and <see cref="GetMapRenderer"/> embeds it.
/// </summary>
public interface IMapProviderCatalog
{
    /// <summary>
    /// Lists every provider for the UI. IsConfigured on each one shows whether its credentials are
    /// present.
    /// </summary>
    IReadOnlyList<IRoutingProvider> RoutingProviders { get; }

    IRoutingProvider GetRoutingProvider(MapProvider provider);

    IMapRenderer GetMapRenderer(MapProvider provider);
}
