using DeliveryRouting.Core;
using DeliveryRouting.Core.Abstractions;
using DeliveryRouting.Core.Models;
using Microsoft.Extensions.DependencyInjection;

namespace DeliveryRouting.Tests.CoreLibrary;

/// <summary>The Core services as the program registers them, with a test routing provider.</summary>
internal static class CoreTestServices
{
    public static IServiceProvider Build(IRoutingProvider? provider = null)
    {
        var services = new ServiceCollection().AddLogging().AddDeliveryRoutingCore();
        if (provider is not null) services.AddSingleton(provider);
        return services.BuildServiceProvider();
    }

    public static T Get<T>() where T : notnull => Build().GetRequiredService<T>();
}

/// <summary>
/// A routing provider that records its calls: geocodes from a small table, answers one leg per
/// pair of stops, and reverses the intermediate stops when asked to optimise them.
/// </summary>
internal sealed class RecordingRoutingProvider(ProviderCapabilities capabilities, bool configured = true) : IRoutingProvider
{
    public Dictionary<string, GeoPoint> Places { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> Geocoded { get; } = [];
    public List<SegmentRequest> Segments { get; } = [];
    public MapProvider Provider => MapProvider.Google;
    public string DisplayName => "Fake";
    public ProviderCapabilities Capabilities => capabilities;
    public bool IsConfigured => configured;

    public Task<GeoPoint> GeocodeAsync(string address, RouteOptions options, CancellationToken cancellationToken)
    {
        lock (Geocoded) Geocoded.Add(address);
        return Task.FromResult(Places[address]);
    }

    public Task<SegmentResult> CalculateSegmentAsync(SegmentRequest request, CancellationToken cancellationToken)
    {
        Segments.Add(request);
        var order = Enumerable.Range(0, request.Stops.Count).ToList();
        if (request.OptimizeIntermediates) order.Reverse(1, order.Count - 2);
        var legs = order.Zip(order.Skip(1), (a, b) => new SegmentLeg(
            1000, TimeSpan.FromMinutes(2), [new RouteStep("Drive to " + request.Stops[b].Label, 1000, TimeSpan.FromMinutes(2), null, null)],
            request.Stops[a].Location, request.Stops[b].Location)).ToList();
        return Task.FromResult(new SegmentResult(order, legs, request.Stops.Select(s => s.Location ?? default).ToList(), ["Segment note"]));
    }
}
