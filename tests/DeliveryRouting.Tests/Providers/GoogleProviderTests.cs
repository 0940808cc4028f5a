/*
 * Tests the Google provider against canned HTTP answers from ProviderTestHost. Each test stores a
 * Google key, runs a geocode or a route plan, then checks the request the provider sent and the
 * result or error it produced. The Route constant stands for a computeRoutes answer with a
 * reordered waypoint list and three legs. The error tests show that failures arrive either as a
 * status inside a 200 body or as an HTTP error body, and each becomes a RoutingException message.
 */
using DeliveryRouting.Core.Abstractions;
using DeliveryRouting.Core.Exceptions;
using DeliveryRouting.Core.Models;

namespace DeliveryRouting.Tests.Providers;

public class GoogleProviderTests
{
    /// <summary>
    /// Three legs run start, first visit, second visit, then back to start. The value [1,0] in
    /// optimizedIntermediateWaypointIndex means the second intermediate sent is visited first.
    /// Durations are strings in seconds, and one is fractional (150.5s) to check it is not
    /// truncated.
    /// </summary>
    private const string Route = """
        {"routes":[{"optimizedIntermediateWaypointIndex":[1,0],"legs":[
          {"distanceMeters":1000,"duration":"90s","polyline":{"encodedPolyline":"_p~iF~ps|U_ulLnnqC"},
           "startLocation":{"latLng":{"latitude":38.5,"longitude":-120.2}},"endLocation":{"latLng":{"latitude":40.7,"longitude":-120.95}},
           "steps":[{"distanceMeters":1000,"staticDuration":"80s","startLocation":{"latLng":{"latitude":38.5,"longitude":-120.2}},
                     "navigationInstruction":{"maneuver":"TURN_LEFT","instructions":"Turn left"}}]},
          {"distanceMeters":2000,"duration":"120s","endLocation":{"latLng":{"latitude":41,"longitude":-121}}},
          {"distanceMeters":3000,"duration":"150.5s"}]}]}
        """;

    [Fact]
    public async Task Geocode_sends_address_language_and_key()
    {
        // The key is stored with surrounding spaces, and the URL below expects plain gkey, so the
        // provider must trim it.
        using var host = new ProviderTestHost(_ => (200, """{"status":"OK","results":[{"geometry":{"location":{"lat":43.65,"lng":-79.38}}}]}"""))
            .With(CredentialNames.GoogleApiKey, " gkey ");

        var point = await host.Routing(MapProvider.Google).GeocodeAsync("10 Main St", new RouteOptions(), CancellationToken.None);

        Assert.Equal(new GeoPoint(43.65, -79.38), point);
        // Default RouteOptions yield language=en-CA, and the space in the address is
        // percent-encoded as %20.
        Assert.Equal("https://maps.googleapis.com/maps/api/geocode/json?address=10%20Main%20St&language=en-CA&key=gkey", Assert.Single(host.Requests).Uri.AbsoluteUri);
    }

    [Fact]
    public async Task Plan_sends_waypoints_and_options_and_follows_the_optimized_order()
    {
        using var host = new ProviderTestHost(_ => (200, Route)).With(CredentialNames.GoogleApiKey, " gkey ");

        // Delivery A has only an address while B has coordinates, so the body must send A as an
        // address and B as a latLng location.
        var result = await host.PlanAsync(MapProvider.Google, new RouteRequest
        {
            StartAddress = "Depot",
            StartLocation = new GeoPoint(38.5, -120.2),
            ReturnToStart = true,
            Deliveries = [new Delivery { Name = "A", Address = "1 A St" }, new Delivery { Name = "B", Address = "2 B St", Latitude = 40.7, Longitude = -120.95 }],
            Options = new RouteOptions { AvoidTolls = true, DepartureTime = ProviderTestHost.Now.AddHours(1) },
        });

        var sent = Assert.Single(host.Requests);
        Assert.Equal("https://routes.googleapis.com/directions/v2:computeRoutes", sent.Uri.AbsoluteUri);
        Assert.Equal("gkey", sent.Headers["X-Goog-Api-Key"]);
        Assert.Contains("routes.optimizedIntermediateWaypointIndex", sent.Headers["X-Goog-FieldMask"]);
        var body = sent.Json;
        Assert.Equal(38.5, body.GetProperty("origin").GetProperty("location").GetProperty("latLng").GetProperty("latitude").GetDouble());
        Assert.Equal("1 A St", body.GetProperty("intermediates")[0].GetProperty("address").GetString());
        Assert.Equal(-120.95, body.GetProperty("intermediates")[1].GetProperty("location").GetProperty("latLng").GetProperty("longitude").GetDouble());
        Assert.True(body.GetProperty("optimizeWaypointOrder").GetBoolean());
        Assert.Equal("TRAFFIC_AWARE", body.GetProperty("routingPreference").GetString());
        Assert.True(body.GetProperty("routeModifiers").GetProperty("avoidTolls").GetBoolean());
        // The fixed clock reads 12:00Z, so Now plus one hour is sent as 13:00Z.
        Assert.Equal("2030-05-01T13:00:00Z", body.GetProperty("departureTime").GetString());

        // B comes before A because of the [1,0] order, and ReturnToStart adds the closing stop.
        Assert.Equal(new[] { "Start", "B", "A", "Return to start" }, result.Stops.Select(s => s.Label));
        // Stops[2] is A, which had no coordinates; its location is taken from the end of the
        // second leg, (41, -121).
        Assert.Equal(new GeoPoint(41, -121), result.Stops[2].Location);
        // 1000 + 2000 + 3000 metres, summed over the three legs.
        Assert.Equal(6000, result.TotalDistanceMeters);
        // 90 s + 120 s + 150.5 s = 360.5 s.
        Assert.Equal(TimeSpan.FromSeconds(360.5), result.TotalDuration);
        var step = Assert.Single(result.Legs[0].Steps);
        Assert.Equal(("Turn left", "TURN_LEFT", TimeSpan.FromSeconds(80)), (step.Instruction, step.Maneuver, step.Duration));
        Assert.Equal(new[] { new GeoPoint(38.5, -120.2), new GeoPoint(40.7, -120.95) }, result.Path);
    }

    [Theory]
    [InlineData("""{"status":"REQUEST_DENIED","error_message":"The provided API key is invalid."}""", "Google Maps geocoding failed: The provided API key is invalid. (REQUEST_DENIED)")]
    [InlineData("""{"status":"ZERO_RESULTS","results":[]}""", "Address not found.")]
    public async Task Geocode_reads_the_status_inside_a_200_answer(string answer, string message)
    {
        using var host = new ProviderTestHost(_ => (200, answer)).With(CredentialNames.GoogleApiKey, "gkey");

        // Both answers arrive with HTTP 200, so the provider must read the status field rather
        // than the HTTP code. REQUEST_DENIED keeps Google's error_message and status in the text,
        // while ZERO_RESULTS becomes a plain not-found message.
        var error = await Assert.ThrowsAsync<RoutingException>(() => host.Routing(MapProvider.Google).GeocodeAsync("Nowhere", new RouteOptions(), CancellationToken.None));

        Assert.Equal(message, error.Message);
    }

    [Theory]
    [InlineData(200, "{}", "Google Maps could not find a driving route between these stops.")]
    [InlineData(400, """{"error":{"code":400,"message":"Invalid waypoint.","status":"INVALID_ARGUMENT"}}""", "Google Maps rejected the request: Invalid waypoint. (INVALID_ARGUMENT)")]
    public async Task Plan_reports_no_route_and_the_routes_error_body(int status, string answer, string message)
    {
        using var host = new ProviderTestHost(_ => (status, answer)).With(CredentialNames.GoogleApiKey, "gkey");

        // A 200 answer without routes and a 400 answer with an error object both end in a
        // RoutingException. The 400 message carries the error's message and status.
        var error = await Assert.ThrowsAsync<RoutingException>(() => host.PlanAsync(MapProvider.Google, new RouteRequest
        {
            StartAddress = "Depot",
            Deliveries = [new Delivery { Address = "Island" }],
        }));

        Assert.Equal(message, error.Message);
    }
}
