/*
 * Tests the Azure Maps provider with canned GeoJSON answers: Geocode gives one point and Route
 * gives a one-leg route collection. The tests check the geocode request's URL and headers. They
 * check that planning geocodes an address-only delivery before posting the route request, and how
 * the response becomes stops, legs and path. They also check the error raised when no route path
 * comes back.
 */
using DeliveryRouting.Core.Abstractions;
using DeliveryRouting.Core.Exceptions;
using DeliveryRouting.Core.Models;

namespace DeliveryRouting.Tests.Providers;

public class AzureMapsProviderTests
{
    /// <summary>
    /// GeoJSON coordinates run longitude first, so [-79.38,43.65] means latitude 43.65 and
    /// longitude -79.38.
    /// </summary>
    private const string Geocode = """{"features":[{"geometry":{"coordinates":[-79.38,43.65]}}]}""";

    /// <summary>
    /// The route has two waypoints, one maneuver for leg 0, and a RoutePath whose coordinates nest
    /// one level deeper than a line. The leg has both a plain 400 s duration and a traffic duration
    /// of 450 s.
    /// </summary>
    private const string Route = """
        {"type":"FeatureCollection","features":[
          {"geometry":{"coordinates":[-79,43]},"properties":{"type":"Waypoint","order":{"inputIndex":0}}},
          {"geometry":{"coordinates":[-79.38,43.65]},"properties":{"type":"Waypoint","order":{"inputIndex":1}}},
          {"geometry":{"coordinates":[-79,43]},"properties":{"type":"ManeuverPoint","routePathPoint":{"legIndex":0},
            "instruction":{"text":"Head north","maneuverType":"DepartStart"},"distanceInMeters":500,"durationInSeconds":60}},
          {"geometry":{"coordinates":[[[-79,43],[-79.2,43.3],[-79.38,43.65]]]},"properties":{"type":"RoutePath",
            "legs":[{"distanceInMeters":5000,"durationInSeconds":400,"durationTrafficInSeconds":450,"routePathRange":{"legIndex":0}}]}}]}
        """;

    [Fact]
    public async Task Geocode_sends_key_header_and_swaps_the_coordinates()
    {
        using var host = new ProviderTestHost(_ => (200, Geocode)).With(CredentialNames.AzureMapsKey, "akey");

        var point = await host.Routing(MapProvider.AzureMaps).GeocodeAsync("10 Main St", new RouteOptions(), CancellationToken.None);

        Assert.Equal(new GeoPoint(43.65, -79.38), point);
        var sent = Assert.Single(host.Requests);
        Assert.Equal("https://atlas.microsoft.com/geocode?api-version=2025-01-01&query=10%20Main%20St&top=1", sent.Uri.AbsoluteUri);
        Assert.Equal(("akey", "en-CA"), (sent.Headers["subscription-key"], sent.Headers["Accept-Language"]));
    }

    [Fact]
    public async Task Plan_locates_the_address_then_routes_with_geojson()
    {
        // Only the /geocode path gets the geocode answer; every other request gets the route.
        using var host = new ProviderTestHost(sent => (200, sent.Uri.AbsolutePath == "/geocode" ? Geocode : Route))
            .With(CredentialNames.AzureMapsKey, "akey");

        // The delivery has no coordinates, so its address is geocoded first, which makes the route
        // request the second one.
        var result = await host.PlanAsync(MapProvider.AzureMaps, new RouteRequest
        {
            StartAddress = "Depot",
            StartLocation = new GeoPoint(43, -79),
            Deliveries = [new Delivery { Name = "A", Address = "10 Main St" }],
        });

        Assert.Equal(2, host.Requests.Count);
        var sent = host.Requests[1];
        Assert.Equal("/route/directions", sent.Uri.AbsolutePath);
        Assert.Equal("application/geo+json", sent.Headers["Content-Type"]);
        var features = sent.Json.GetProperty("features");
        // The second feature is the geocoded delivery, sent longitude first.
        var coordinates = features[1].GetProperty("geometry").GetProperty("coordinates");
        Assert.Equal((-79.38, 43.65), (coordinates[0].GetDouble(), coordinates[1].GetDouble()));
        Assert.Equal("fastestWithTraffic", sent.Json.GetProperty("optimizeRoute").GetString());

        Assert.Equal(new GeoPoint(43.65, -79.38), result.Stops[1].Location);
        var leg = Assert.Single(result.Legs);
        // The leg takes the traffic duration of 450 s, not the plain 400 s.
        Assert.Equal((5000d, TimeSpan.FromSeconds(450)), (leg.DistanceMeters, leg.Duration));
        Assert.Equal("Head north", Assert.Single(leg.Steps).Instruction);
        // The path flattens the RoutePath coordinates and swaps each one to latitude, longitude.
        Assert.Equal(new[] { new GeoPoint(43, -79), new GeoPoint(43.3, -79.2), new GeoPoint(43.65, -79.38) }, result.Path);
    }

    [Fact]
    public async Task Plan_without_a_route_path_reports_no_route()
    {
        // Every request gets an empty collection, which has no RoutePath feature.
        using var host = new ProviderTestHost(_ => (200, """{"type":"FeatureCollection","features":[]}""")).With(CredentialNames.AzureMapsKey, "akey");

        var error = await Assert.ThrowsAsync<RoutingException>(() => host.PlanAsync(MapProvider.AzureMaps, new RouteRequest
        {
            StartAddress = "Depot",
            StartLocation = new GeoPoint(43, -79),
            Deliveries = [new Delivery { Address = "Island", Latitude = 44, Longitude = -78 }],
        }));

        Assert.Equal("Azure Maps could not find a driving route between these stops.", error.Message);
    }
}
