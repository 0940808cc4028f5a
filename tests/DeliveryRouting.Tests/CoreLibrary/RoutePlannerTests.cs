/*
 * Drives IRoutePlanner through CoreTestServices.Build with a RecordingRoutingProvider, which
 * reports itself as Fake and records each segment request and geocode call. The tests cover
 * straight-line versus provider ordering, splitting past the stop limit, capability warnings, a
 * provider without credentials and validation messages.
 */
using DeliveryRouting.Core.Abstractions;
using DeliveryRouting.Core.Exceptions;
using DeliveryRouting.Core.Models;
using Microsoft.Extensions.DependencyInjection;

namespace DeliveryRouting.Tests.CoreLibrary;

public class RoutePlannerTests
{
    /// <summary>
    /// A 25-stop limit with every flag true; tests turn off single capabilities with
    /// with-expressions.
    /// </summary>
    private static readonly ProviderCapabilities Everything = new(25, true, true, true, true, true);

    /// <summary>
    /// All deliveries sit on the equator, so straight-line distance from a start at 0,0 grows with
    /// longitude alone.
    /// </summary>
    private static Delivery At(string name, double longitude) =>
        new() { Name = name, Address = name + " Street", Latitude = 0, Longitude = longitude };

    private static Task<RouteResult> PlanAsync(RecordingRoutingProvider provider, RouteRequest request, IProgress<string>? progress = null) =>
        CoreTestServices.Build(provider).GetRequiredService<IRoutePlanner>()
            .PlanAsync(MapProvider.Google, request, progress, CancellationToken.None);

    private static string[] Labels(RouteResult result) => result.Stops.Select(s => s.Label).ToArray();

    [Fact]
    public async Task OpenEnd_IsOrderedByStraightLineWhenTheProviderCannotOptimise()
    {
        // No end and no return make an open end. Without provider optimisation, the planner orders
        // by distance with A at 0.01 first, sends one unoptimised segment, and geocodes nothing
        // since every stop has coordinates.
        var provider = new RecordingRoutingProvider(Everything with { SupportsWaypointOptimization = false });
        var result = await PlanAsync(provider, new RouteRequest
        {
            StartAddress = "Depot", StartLocation = new GeoPoint(0, 0),
            Deliveries = [At("C", 0.03), At("A", 0.01), At("B", 0.02)],
        });

        Assert.Equal(["Start", "A", "B", "C"], Labels(result));
        Assert.StartsWith("Straight-line", result.OptimizationMethod);
        Assert.Contains(result.Warnings, w => w.Contains("Fake does not optimise stop order"));
        Assert.False(Assert.Single(provider.Segments).OptimizeIntermediates);
        Assert.Empty(provider.Geocoded);
    }

    [Fact]
    public async Task FixedEndPastTheStopLimit_ChainsSegmentsAndKeepsTheEndLast()
    {
        // Start, four deliveries and the return make 6 stops over a limit of 3. The segments of 3,
        // 3 and 2 stops share their boundary stops and still join into 5 connected legs.
        var provider = new RecordingRoutingProvider(Everything with { MaxStopsPerRequest = 3 });
        var progress = new Recorder();
        var result = await PlanAsync(provider, new RouteRequest
        {
            StartAddress = "Depot", StartLocation = new GeoPoint(0, 0), ReturnToStart = true,
            Deliveries = [At("D4", 0.04), At("D1", 0.01), At("D3", 0.03), At("D2", 0.02)],
        }, progress);

        Assert.Equal(["Start", "D1", "D2", "D3", "D4", "Return to start"], Labels(result));
        Assert.Equal([3, 3, 2], provider.Segments.Select(s => s.Stops.Count));
        Assert.All(provider.Segments.Zip(provider.Segments.Skip(1)), p => Assert.Same(p.First.Stops[^1], p.Second.Stops[0]));
        Assert.Equal(5, result.Legs.Count);
        Assert.All(result.Legs.Zip(result.Legs.Skip(1)), p => Assert.Same(p.First.To, p.Second.From));
        Assert.Equal(5000, result.TotalDistanceMeters);
        Assert.Contains(result.Warnings, w => w.Contains("6 stops exceeds the 3-stop limit of Fake"));
        // The fake's note appears once, although three segments were requested.
        Assert.Single(result.Warnings, "Segment note");
        Assert.Contains("Calculating directions (part 3 of 3)…", progress.Reports);
    }

    [Fact]
    public async Task FixedEndWithinTheLimit_TakesTheProvidersOrder()
    {
        // C, B, A reverses the straight-line order, showing that the result follows the provider's
        // order.
        var provider = new RecordingRoutingProvider(Everything);
        var result = await PlanAsync(provider, new RouteRequest
        {
            StartAddress = "Depot", EndAddress = "Warehouse",
            Deliveries = [At("A", 0.01), At("B", 0.02), At("C", 0.03)],
        });

        Assert.Equal(["Start", "C", "B", "A", "End"], Labels(result));
        Assert.True(Assert.Single(provider.Segments).OptimizeIntermediates);
        Assert.Equal("Fake waypoint optimisation", result.OptimizationMethod);
        Assert.Empty(provider.Geocoded);
    }

    [Fact]
    public async Task StraightLineOptimisation_GeocodesEachDistinctAddressOnce()
    {
        var provider = new RecordingRoutingProvider(Everything);
        provider.Places["Depot"] = new GeoPoint(0, 0);
        provider.Places["12 Main St"] = new GeoPoint(0, 0.02);
        provider.Places["Elm Ave"] = new GeoPoint(0, 0.01);
        // Addresses that differ only in case and surrounding spaces share one lookup, so Depot, 12
        // Main St and Elm Ave make the 3 geocodes. Stops then sort by longitude, 0.01 before 0.02.
        var result = await PlanAsync(provider, new RouteRequest
        {
            StartAddress = "Depot",
            Deliveries = [new() { Address = "12 Main St" }, new() { Address = " 12 MAIN ST " }, new() { Address = "Elm Ave" }, new() { Address = "elm ave" }],
        });

        Assert.Equal(3, provider.Geocoded.Count);
        Assert.Equal([0, 0.01, 0.01, 0.02, 0.02], result.Stops.Select(s => s.Location!.Value.Longitude));
    }

    [Fact]
    public async Task OptionsTheProviderLacks_AreReportedAsWarnings()
    {
        // A 25-stop limit with only the first flag true. Each requested option the provider lacks
        // becomes a warning, in the order tolls, highways, ferries, traffic, before the provider's
        // own note.
        var provider = new RecordingRoutingProvider(new ProviderCapabilities(25, true, false, false, false, false));
        var result = await PlanAsync(provider, new RouteRequest
        {
            StartAddress = "Depot", Deliveries = [At("A", 0.01)],
            Options = new RouteOptions { AvoidTolls = true, AvoidHighways = true, AvoidFerries = true, UseTraffic = true },
        });

        Assert.Equal(
            ["Fake cannot avoid toll roads; this option was ignored.", "Fake cannot avoid highways; this option was ignored.",
             "Fake cannot avoid ferries; this option was ignored.", "Fake does not provide traffic-aware times; durations are typical-traffic estimates.",
             "Segment note"],
            result.Warnings);
        Assert.Null(result.OptimizationMethod);
    }

    [Fact]
    public async Task ProviderWithoutCredentials_IsRefused()
    {
        // Refused before any segment is requested.
        var provider = new RecordingRoutingProvider(Everything, configured: false);
        await Assert.ThrowsAsync<ProviderNotConfiguredException>(() =>
            PlanAsync(provider, new RouteRequest { StartAddress = "Depot", Deliveries = [At("A", 1)] }));
        Assert.Empty(provider.Segments);
    }

    [Theory]
    [InlineData(0, "Enter a start address.")]
    [InlineData(1, "Add at least one delivery.")]
    [InlineData(2, "A route can have at most 500 deliveries; this one has 501.")]
    [InlineData(3, "Delivery 2 (Bob) has no address or valid location.")]
    public async Task InvalidRequest_IsRefusedWithAMessageTheUserCanActOn(int fault, string message)
    {
        // Each case breaks one rule and keeps the rest valid, so exactly that message is thrown;
        // 501 deliveries is one over the limit of 500.
        var request = new RouteRequest
        {
            StartAddress = fault == 0 ? " " : "Depot",
            Deliveries = fault switch
            {
                1 => [],
                2 => Enumerable.Range(0, 501).Select(i => At("D" + i, 0.01)).ToList(),
                // Latitude 95 is out of range, so Bob has no valid location either.
                3 => [At("A", 0.01), new Delivery { Name = "Bob", Latitude = 95, Longitude = 0 }],
                _ => [At("A", 0.01)],
            },
        };

        var error = await Assert.ThrowsAsync<RouteValidationException>(() => PlanAsync(new RecordingRoutingProvider(Everything), request));
        Assert.Equal(message, error.Message);
    }

    /// <summary>
    /// Collects progress reports so a test can check the part-by-part messages.
    /// </summary>
    private sealed class Recorder : IProgress<string>
    {
        public List<string> Reports { get; } = [];
        public void Report(string value) => Reports.Add(value);
    }
}
