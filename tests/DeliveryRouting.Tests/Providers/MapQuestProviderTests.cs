/*
 * Tests for the MapQuest routing provider run against a ProviderTestHost that answers every HTTP
 * request with a canned status and body and records what was sent. Each test registers a MapQuest
 * API key, calls geocoding or route planning, then checks both the outgoing request (URL and JSON
 * body) and how the canned answer becomes a result or an error.
 */
using DeliveryRouting.Core.Abstractions;
using DeliveryRouting.Core.Exceptions;
using DeliveryRouting.Core.Models;

namespace DeliveryRouting.Tests.Providers;

public class MapQuestProviderTests
{
    /// <summary>
    /// The sequence 0,2,1,3 puts the second delivery before the first, and legs of 1.5, 2 and 1 sum
    /// to 4.5, which the plan test expects as 4500 metres.
    /// </summary>
    private const string Route = """
        {"info":{"statuscode":0,"messages":[]},"route":{"locationSequence":[0,2,1,3],"legs":[
          {"distance":1.5,"time":100,"maneuvers":[{"narrative":"Go","distance":1.5,"time":100,"startPoint":{"lat":43,"lng":-79}},{"narrative":"Arrive","startPoint":{"lat":43.2,"lng":-79.2}}]},
          {"distance":2,"time":200,"maneuvers":[{"narrative":"Arrive","distance":2,"time":200,"startPoint":{"lat":43.1,"lng":-79.1}}]},
          {"distance":1,"time":50,"maneuvers":[{"narrative":"Arrive","distance":1,"time":50,"startPoint":{"lat":43,"lng":-79}}]}],
          "shape":{"shapePoints":[43,-79,43.2,-79.2,43.1,-79.1,43,-79]}}}
        """;

    [Fact]
    public async Task Geocode_sends_key_and_location()
    {
        using var host = new ProviderTestHost(_ => (200, """{"info":{"statuscode":0},"results":[{"locations":[{"latLng":{"lat":43.65,"lng":-79.38}}]}]}"""))
            .With(CredentialNames.MapQuestApiKey, "mkey");

        var point = await host.Routing(MapProvider.MapQuest).GeocodeAsync("10 Main St", new RouteOptions(), CancellationToken.None);

        Assert.Equal(new GeoPoint(43.65, -79.38), point);
        // Spaces in the address are percent-encoded as %20, and maxResults=1 asks for only one
        // match.
        Assert.Equal("https://www.mapquestapi.com/geocoding/v1/address?key=mkey&location=10%20Main%20St&maxResults=1", Assert.Single(host.Requests).Uri.AbsoluteUri);
    }

    [Fact]
    public async Task Plan_uses_the_optimized_route_and_its_location_sequence()
    {
        using var host = new ProviderTestHost(_ => (200, Route)).With(CredentialNames.MapQuestApiKey, "mkey");

        var result = await host.PlanAsync(MapProvider.MapQuest, new RouteRequest
        {
            StartAddress = "Depot",
            StartLocation = new GeoPoint(43, -79),
            ReturnToStart = true,
            Deliveries = [new Delivery { Name = "A", Address = "1 A St" }, new Delivery { Name = "B", Address = "2 B St" }],
            // The departure is given in Toronto's offset, which this machine need not share.
            Options = new RouteOptions { AvoidHighways = true, DepartureTime = new DateTimeOffset(2030, 5, 1, 14, 30, 0, TimeSpan.FromHours(-4)) },
        });

        var sent = Assert.Single(host.Requests);
        // Only the key travels in the query string; the locations and options are read from the
        // JSON body.
        Assert.Equal("https://www.mapquestapi.com/directions/v2/optimizedroute?key=mkey", sent.Uri.AbsoluteUri);
        var locations = sent.Json.GetProperty("locations");
        Assert.Equal(43, locations[0].GetProperty("latLng").GetProperty("lat").GetDouble());
        // The start is sent as coordinates because StartLocation is set, while each delivery is
        // sent as its address string.
        Assert.Equal("1 A St", locations[1].GetString());
        // AvoidHighways is expected to map to the "Limited Access" avoid.
        Assert.Equal("""["Limited Access"]""", sent.Json.GetProperty("options").GetProperty("avoids").GetRawText());
        // The date and time keep the departure's own wall-clock 14:30 rather than shifting it to
        // the machine's offset.
        Assert.Equal("05/01/2030 14:30", sent.Json.GetProperty("options").GetProperty("date").GetString() + " " + sent.Json.GetProperty("options").GetProperty("localTime").GetString());

        // Sequence entries 2 and 1 place B before A, and entry 3 is the return leg added by
        // ReturnToStart.
        Assert.Equal(new[] { "Start", "B", "A", "Return to start" }, result.Stops.Select(s => s.Label));
        // B's location matches the start point of the "Arrive" maneuver that ends the first leg.
        Assert.Equal(new GeoPoint(43.2, -79.2), result.Stops[1].Location);
        Assert.Equal(4500, result.TotalDistanceMeters);
        Assert.Equal(4, result.Path.Count);
    }

    [Fact]
    public async Task A_failure_status_inside_a_200_answer_is_reported()
    {
        // The HTTP status is 200, so the failure is only visible in info.statuscode.
        using var host = new ProviderTestHost(_ => (200, """{"info":{"statuscode":401,"messages":["The AppKey submitted with this request is invalid."]}}"""))
            .With(CredentialNames.MapQuestApiKey, "mkey");

        var error = await Assert.ThrowsAsync<RoutingException>(() => host.Routing(MapProvider.MapQuest).GeocodeAsync("10 Main St", new RouteOptions(), CancellationToken.None));

        Assert.Equal("MapQuest rejected the API key: The AppKey submitted with this request is invalid.", error.Message);
    }
}
