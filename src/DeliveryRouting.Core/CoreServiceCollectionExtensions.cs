using DeliveryRouting.Core.Abstractions;
using DeliveryRouting.Core.Services;
using Microsoft.Extensions.DependencyInjection;

namespace DeliveryRouting.Core;

public static class CoreServiceCollectionExtensions
{
    /// <summary>
    /// Registers the planner, optimizer, provider catalog, delivery file service and directions
    /// formatter. The saved-location store needs a file path and is registered by the host.
    /// </summary>
    public static IServiceCollection AddDeliveryRoutingCore(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        services.AddSingleton<IRoutePlanner, RoutePlanner>();
        services.AddSingleton<IRouteOptimizer, RouteOptimizer>();
        services.AddSingleton<IMapProviderCatalog, MapProviderCatalog>();
        services.AddSingleton<IDeliveryFileService, DeliveryFileService>();
        services.AddSingleton<IDirectionsFormatter, DirectionsFormatter>();
        return services;
    }
}
