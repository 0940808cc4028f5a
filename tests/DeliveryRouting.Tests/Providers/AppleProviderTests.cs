/*
 * Tests the Apple Maps provider against a scripted host. Answer plays the token, geocode and
 * directions endpoints: _tokens numbers the access tokens it issues, and _unauthorized counts the
 * non-token requests still to be refused with 401. Each test installs an Apple key, runs
 * geocoding, planning or map rendering, and checks the requests sent and what came back.
 * AssertSignedToken and Decode64 verify the ES256 developer token.
 */
using System.Text;
using System.Text.Json;
using DeliveryRouting.Core.Abstractions;
using DeliveryRouting.Core.Models;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;

namespace DeliveryRouting.Tests.Providers;

public class AppleProviderTests
{
    /// <summary>
    /// The second token issued reads access-2, which the retry test relies on.
    /// </summary>
    private int _tokens;
    /// <summary>
    /// Set by a test before it runs and decremented by Answer on each non-token request.
    /// </summary>
    private int _unauthorized;

    /// <summary>Answers the token, geocode and directions endpoints; directions run straight from origin to destination.</summary>
    private (int, string) Answer(Sent sent)
    {
        switch (sent.Uri.AbsolutePath)
        {
            case "/v1/token":
                return (200, $$"""{"accessToken":"access-{{Interlocked.Increment(ref _tokens)}}","expiresInSeconds":1800}""");
            // This case comes after the token case, so token requests are never refused and never
            // use up the count. Each other request decrements the counter, so with 1 only the
            // first such request gets 401.
            case var _ when _unauthorized-- > 0:
                return (401, """{"error":{"message":"Not Authorized","details":["expired"]}}""");
            case "/v1/geocode":
                return (200, """{"results":[{"coordinate":{"latitude":43.65,"longitude":-79.38}}]}""");
            default:
                // After unescaping, origin reads as text such as 43,-79.
                var query = sent.Uri.Query.TrimStart('?').Split('&').Select(p => p.Split('='))
                    .ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
                // Text such as 43.1,-79.1 becomes latitude 43.1 and longitude -79.1.
                string Point(string text) => $$"""{"latitude":{{text.Split(',')[0]}},"longitude":{{text.Split(',')[1]}}}""";
                // A one-step route runs straight from origin to destination, and its instruction
                // names the destination so each step shows which leg it came from.
                return (200, $$"""
                    {"routes":[{"distanceMeters":1000,"durationSeconds":100,"stepIndexes":[0]}],
                     "steps":[{"stepPathIndex":0,"distanceMeters":1000,"durationSeconds":100,"instructions":"Drive to {{query["destination"]}}"}],
                     "stepPaths":[[{{Point(query["origin"])}},{{Point(query["destination"])}}]]}
                    """);
        }
    }

    [Fact]
    public async Task Geocode_signs_an_es256_token_and_reuses_the_access_token()
    {
        using var host = new ProviderTestHost(Answer);
        var publicKey = host.WithAppleKey();
        var apple = host.Routing(MapProvider.Apple);

        var point = await apple.GeocodeAsync("10 Main St", new RouteOptions(), CancellationToken.None);
        await apple.GeocodeAsync("11 Main St", new RouteOptions(), CancellationToken.None);

        Assert.Equal(new GeoPoint(43.65, -79.38), point);
        // There is only one token request, because the second geocode reuses access-1.
        Assert.Equal(new[] { "/v1/token", "/v1/geocode", "/v1/geocode" }, host.Requests.Select(r => r.Uri.AbsolutePath));
        Assert.Equal("https://maps-api.apple.com/v1/geocode?q=10%20Main%20St&lang=en-CA", host.Requests[1].Uri.AbsoluteUri);
        Assert.Equal("Bearer access-1", host.Requests[2].Headers["Authorization"]);
        // The token request carries the signed developer token, which is checked against the key
        // WithAppleKey installed.
        AssertSignedToken(host.Requests[0].Headers["Authorization"].Substring("Bearer ".Length), publicKey);
    }

    [Fact]
    public async Task Plan_requests_each_leg_with_one_token_and_warns_about_unsupported_options()
    {
        using var host = new ProviderTestHost(Answer);
        host.WithAppleKey();

        var result = await host.PlanAsync(MapProvider.Apple, new RouteRequest
        {
            StartAddress = "Depot",
            StartLocation = new GeoPoint(43, -79),
            Deliveries = [new Delivery { Name = "A", Latitude = 43.1, Longitude = -79.1 }, new Delivery { Name = "B", Latitude = 43.2, Longitude = -79.2 }],
            Options = new RouteOptions { OptimizeOrder = false, AvoidTolls = true, AvoidHighways = true, DepartureTime = ProviderTestHost.Now.AddHours(-1) },
        });

        // Both directions requests share one access token.
        Assert.Equal(1, _tokens);
        // The queries are sorted so the check does not depend on the order in which the legs were
        // requested.
        var directions = host.Requests.Where(r => r.Uri.AbsolutePath == "/v1/directions").Select(r => r.Uri.Query).OrderBy(q => q).ToList();
        Assert.Equal(
            "?origin=43%2C-79&destination=43.1%2C-79.1&transportType=Automobile&requestsAlternateRoutes=false&lang=en-CA&avoid=Tolls",
            directions[0]);
        Assert.Equal(2, directions.Count);
        Assert.Equal(new[] { "Drive to 43.1,-79.1", "Drive to 43.2,-79.2" }, result.Legs.Select(l => Assert.Single(l.Steps).Instruction));
        // The legs' straight paths join into one path in which the shared stop A appears once.
        Assert.Equal(new[] { new GeoPoint(43, -79), new GeoPoint(43.1, -79.1), new GeoPoint(43.2, -79.2) }, result.Path);
        Assert.Contains("Departure time is in the past, so the current time was used.", result.Warnings);
        Assert.Contains("Apple Maps cannot avoid highways; this option was ignored.", result.Warnings);
    }

    [Fact]
    public async Task A_401_fetches_a_new_access_token_and_retries_once()
    {
        using var host = new ProviderTestHost(Answer);
        host.WithAppleKey();
        _unauthorized = 1;

        await host.Routing(MapProvider.Apple).GeocodeAsync("10 Main St", new RouteOptions(), CancellationToken.None);

        // The 401 triggers a fresh token and one retry, and the retry carries access-2.
        Assert.Equal(new[] { "/v1/token", "/v1/geocode", "/v1/token", "/v1/geocode" }, host.Requests.Select(r => r.Uri.AbsolutePath));
        Assert.Equal("Bearer access-2", host.Requests[3].Headers["Authorization"]);
    }

    [Fact]
    public async Task A_second_401_is_reported_with_apples_error()
    {
        using var host = new ProviderTestHost(Answer);
        host.WithAppleKey();
        _unauthorized = 2;

        var error = await Assert.ThrowsAsync<Core.Exceptions.RoutingException>(() => host.Routing(MapProvider.Apple).GeocodeAsync("10 Main St", new RouteOptions(), CancellationToken.None));

        // A second 401 is not retried, and the message joins Apple's error message with its
        // details in brackets.
        Assert.Equal("Apple Maps rejected the API key or token: Not Authorized (expired)", error.Message);
    }

    [Fact]
    public async Task A_key_that_cannot_be_read_is_shown_on_the_map_page()
    {
        using var host = new ProviderTestHost(Answer);
        host.With(CredentialNames.AppleTeamId, "TEAM123").With(CredentialNames.AppleKeyId, "KEY456").With(CredentialNames.ApplePrivateKey, "not a key");

        // An unreadable key does not throw; instead the rendered page carries the error.
        var page = await host.Renderer(MapProvider.Apple).RenderAsync(MapViewModel.Empty(new GeoPoint(43, -79)), CancellationToken.None);

        Assert.Contains("The Apple private key could not be read", page);
    }

    /// <summary>Header alg ES256 and kid, claims iss, iat and exp, and a P-256 signature over header.payload.</summary>
    private static void AssertSignedToken(string jwt, AsymmetricKeyParameter publicKey)
    {
        var parts = jwt.Split('.');
        JsonElement Decode(string part) => JsonDocument.Parse(Decode64(part)).RootElement;
        var header = Decode(parts[0]);
        var claims = Decode(parts[1]);
        Assert.Equal(("ES256", "KEY456"), (header.GetProperty("alg").GetString(), header.GetProperty("kid").GetString()));
        Assert.Equal("TEAM123", claims.GetProperty("iss").GetString());
        Assert.Equal(ProviderTestHost.Now.ToUnixTimeSeconds(), claims.GetProperty("iat").GetInt64());
        Assert.True(claims.GetProperty("exp").GetInt64() > ProviderTestHost.Now.ToUnixTimeSeconds());

        // PLAIN-ECDSA reads the signature as raw r and s joined, as JWS signatures are, rather
        // than as DER.
        var verifier = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
        verifier.Init(false, publicKey);
        // The signature covers the encoded header and payload joined by a dot.
        var signed = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
        verifier.BlockUpdate(signed, 0, signed.Length);
        Assert.True(verifier.VerifySignature(Decode64(parts[2])));
    }

    /// <summary>
    /// This turns base64url into base64 and pads it to a multiple of four, so a 10-character part
    /// gets two '=' and an 8-character part gets none.
    /// </summary>
    private static byte[] Decode64(string part)
        => Convert.FromBase64String(part.Replace('-', '+').Replace('_', '/').PadRight(part.Length + (4 - part.Length % 4) % 4, '='));
}
