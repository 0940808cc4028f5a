/*
 * Indexes the registered routing providers and map renderers by their MapProvider value. It
 * returns the one registered for a requested provider and throws InvalidOperationException when
 * none is registered.
 */
using DeliveryRouting.Core.Abstractions;
using DeliveryRouting.Core.Models;

namespace DeliveryRouting.Core.Services;

public sealed class MapProviderCatalog : IMapProviderCatalog
{
    private readonly Dictionary<MapProvider, IRoutingProvider> _routingProviders;
    private readonly Dictionary<MapProvider, IMapRenderer> _renderers;

    public MapProviderCatalog(
        IEnumerable<IRoutingProvider> routingProviders,
        IEnumerable<IMapRenderer> renderers)
    {
        // ToDictionary throws ArgumentException if two implementations report the same Provider,
        // so each provider value can be registered only once.
        _routingProviders = routingProviders.ToDictionary(p => p.Provider);
        _renderers = renderers.ToDictionary(r => r.Provider);
        // The list is ordered by the Provider enum value.
        RoutingProviders = _routingProviders.Values.OrderBy(p => p.Provider).ToList();
    }

    public IReadOnlyList<IRoutingProvider> RoutingProviders { get; }

    public IRoutingProvider GetRoutingProvider(MapProvider provider)
    {
        return _routingProviders.TryGetValue(provider, out var value)
            ? value
            : throw new InvalidOperationException($"No routing provider is registered for {provider}.");
    }

    public IMapRenderer GetMapRenderer(MapProvider provider)
    {
        return _renderers.TryGetValue(provider, out var value)
            ? value
            : throw new InvalidOperationException($"No map renderer is registered for {provider}.");
    }
}
