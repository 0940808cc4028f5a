/*
 * Registers the routing providers, the map renderers and one named HttpClient per provider in
 * dependency injection. Each client gets the same User-Agent, the endpoint-override handler and
 * the standard resilience pipeline. The client's own timeout is disabled so the pipeline's
 * timeouts apply instead.
 */
using DeliveryRouting.Core.Abstractions;
using DeliveryRouting.Providers.Apple;
using DeliveryRouting.Providers.AzureMaps;
using DeliveryRouting.Providers.Common;
using DeliveryRouting.Providers.Google;
using DeliveryRouting.Providers.MapQuest;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Polly;
using Polly.Timeout;

namespace DeliveryRouting.Providers;

public static class ProvidersServiceCollectionExtensions
{
    /// <summary>
    /// Computed once per process from the assembly version, and shared by every named client.
    /// </summary>
    private static readonly string UserAgent = $"DeliveryRouting/{typeof(ProvidersServiceCollectionExtensions).Assembly.GetName().Version}";

    /// <summary>
    /// Registers every provider adapter, its renderer and the shared HttpClient configuration.
    /// </summary>
    public static IServiceCollection AddMapProviders(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // TryAdd keeps any TimeProvider registered earlier, and only falls back to the system
        // clock.
        services.TryAddSingleton(TimeProvider.System);

        AddProviderHttpClient(services, GoogleRoutingProvider.HttpClientName);
        AddProviderHttpClient(services, AzureMapsRoutingProvider.HttpClientName);
        AddProviderHttpClient(services, MapQuestRoutingProvider.HttpClientName);
        AddProviderHttpClient(services, AppleRoutingProvider.HttpClientName);
        // The Apple token service gets its own named client with the same pipeline as the routing
        // clients.
        AddProviderHttpClient(services, AppleTokenService.HttpClientName);

        services.TryAddSingleton<IAppleTokenService, AppleTokenService>();

        // AddSingleton, not TryAdd, lets all four providers accumulate under IRoutingProvider so
        // they can be resolved together. Calling this method twice registers each provider twice.
        services.AddSingleton<IRoutingProvider, GoogleRoutingProvider>();
        services.AddSingleton<IRoutingProvider, AzureMapsRoutingProvider>();
        services.AddSingleton<IRoutingProvider, MapQuestRoutingProvider>();
        services.AddSingleton<IRoutingProvider, AppleRoutingProvider>();

        services.AddSingleton<IMapRenderer, GoogleMapRenderer>();
        services.AddSingleton<IMapRenderer, AzureMapsMapRenderer>();
        services.AddSingleton<IMapRenderer, MapQuestMapRenderer>();
        services.AddSingleton<IMapRenderer, AppleMapRenderer>();

        return services;
    }

    private static void AddProviderHttpClient(IServiceCollection services, string name)
    {
        services.AddHttpClient(name, client =>
        {
            client.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
            // An infinite client timeout leaves all timing to the resilience handler, so
            // HttpClient never cancels an attempt that the handler would retry.
            client.Timeout = Timeout.InfiniteTimeSpan;
        })
        .RemoveAllLoggers()
        // Sends the requests to the Providers:Endpoint host when that setting is not empty.
        .AddHttpMessageHandler(provider => new ProviderEndpointHandler(provider.GetService<IConfiguration>()))
        .AddStandardResilienceHandler(ConfigureResilience);
    }

    private static void ConfigureResilience(Microsoft.Extensions.Http.Resilience.HttpStandardResilienceOptions options)
    {
        // Each attempt gets 30 seconds, and the whole call, including up to 2 retries, is capped
        // at 90 seconds. Three full-length attempts plus the delays between retries would exceed
        // that cap, so a late retry can be cut short.
        options.AttemptTimeout.Timeout = TimeSpan.FromSeconds(30);
        options.TotalRequestTimeout.Timeout = TimeSpan.FromSeconds(90);
        // 60 seconds is exactly twice the attempt timeout, which is the minimum the standard
        // resilience options accept for the sampling duration.
        options.CircuitBreaker.SamplingDuration = TimeSpan.FromSeconds(60);
        options.Retry.MaxRetryAttempts = 2;
    }
}
