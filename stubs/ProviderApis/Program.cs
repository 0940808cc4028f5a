// Stand-in for the map providers' web APIs that DeliveryRouting.Providers calls: Google Maps
// (Geocoding API, Routes API computeRoutes), Azure Maps (Geocode, Route Directions 2025-01-01),
// MapQuest (Geocoding, Directions route and optimizedroute) and the Apple Maps Server API (token,
// geocode, directions), answering only the fields the adapters read. It geocodes from gazetteer.tsv
// beside it ("lat,lng" text is read as coordinates), routes along straight lines (great-circle
// distance, one fixed speed) and reorders waypoints by nearest neighbour where a request asks.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
if (!new Uri(prefix).IsLoopback) { Console.Error.WriteLine("Listens on 127.0.0.1 only."); return 1; }
var gazetteer = File.ReadLines(Path.Combine(AppContext.BaseDirectory, "gazetteer.tsv"))
    .Where(line => line.Length > 0 && line[0] != '#').Select(line => line.Split('\t'))
    .ToDictionary(p => p[0].Trim(), p => new Pt(Num(p[1]), Num(p[2])), StringComparer.OrdinalIgnoreCase);
var appleTokens = new ConcurrentDictionary<string, DateTimeOffset>();
var jsonOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
const double MetersPerSecond = 40 / 3.6;

var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"Provider stand-in on {prefix} with {gazetteer.Count} gazetteer addresses");
while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(() => Serve(context));
}

void Serve(HttpListenerContext context)
{
    var request = context.Request;
    int status;
    object body;
    try
    {
        var text = new StreamReader(request.InputStream).ReadToEnd();
        (status, body) = (request.HttpMethod, request.Url!.AbsolutePath) switch
        {
            ("GET", "/maps/api/geocode/json") => GoogleGeocode(request),
            ("POST", "/directions/v2:computeRoutes") => GoogleRoutes(request, text),
            ("GET", "/geocode") => AzureGeocode(request),
            ("POST", "/route/directions") => AzureRoute(request, text),
            ("GET", "/geocoding/v1/address") => MapQuestGeocode(request),
            ("POST", "/directions/v2/route") => MapQuestRoute(request, text, false),
            ("POST", "/directions/v2/optimizedroute") => MapQuestRoute(request, text, true),
            ("GET", "/v1/token") => AppleToken(request),
            ("GET", "/v1/geocode") => AppleGeocode(request),
            ("GET", "/v1/directions") => AppleDirections(request),
            _ => (404, new { error = "Not found" }),
        };
    }
    catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException or NullReferenceException)
    {
        (status, body) = (400, new { error = new { code = 400, message = "Invalid request: " + ex.Message } });
    }
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {request.HttpMethod} {request.Url!.AbsolutePath} -> {status}");
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json; charset=utf-8";
    context.Response.OutputStream.Write(JsonSerializer.SerializeToUtf8Bytes(body, jsonOptions));
    context.Response.Close();
}

// Google Maps

(int, object) GoogleGeocode(HttpListenerRequest request)
{
    if (string.IsNullOrWhiteSpace(request.QueryString["key"]))
        return (200, new { error_message = "You must use an API key to authenticate each request to Google Maps Platform APIs.", results = Array.Empty<object>(), status = "REQUEST_DENIED" });
    return Locate(request.QueryString["address"]) is { } p
        ? (200, new { results = new[] { new { geometry = new { location = new { lat = p.Lat, lng = p.Lng } } } }, status = "OK" })
        : (200, new { results = Array.Empty<object>(), status = "ZERO_RESULTS" });
}

(int, object) GoogleRoutes(HttpListenerRequest request, string text)
{
    if (string.IsNullOrWhiteSpace(request.Headers["X-Goog-Api-Key"]))
        return (403, new { error = new { code = 403, message = "The request is missing a valid API key.", status = "PERMISSION_DENIED" } });
    if (string.IsNullOrWhiteSpace(request.Headers["X-Goog-FieldMask"]))
        return (400, new { error = new { code = 400, message = "FieldMask is a required parameter.", status = "INVALID_ARGUMENT" } });
    var json = JsonNode.Parse(text)!;
    var waypoints = new List<JsonNode?> { json["origin"] };
    waypoints.AddRange(json["intermediates"]?.AsArray() ?? []);
    waypoints.Add(json["destination"]);
    var stops = waypoints.Select(w => w?["location"]?["latLng"] is { } ll
        ? new Pt((double)ll["latitude"]!, (double)ll["longitude"]!) : Locate((string?)w?["address"])).ToList();
    if (stops.Any(s => s is null))
    {
        // Address waypoints that do not geocode come back in geocodingResults, with no routes.
        var notFound = new { code = 5, message = "Address not found." };
        return (200, new
        {
            geocodingResults = new
            {
                origin = stops[0] is null ? new { geocoderStatus = notFound } : null,
                destination = stops[^1] is null ? new { geocoderStatus = notFound } : null,
                intermediates = Enumerable.Range(1, stops.Count - 2).Where(i => stops[i] is null)
                    .Select(i => new { geocoderStatus = notFound, intermediateWaypointRequestIndex = i - 1 }),
            },
        });
    }
    // Greedy nearest neighbour over straight-line distance stands in for the service's own
    // ordering, so the order can differ from Google's for the same stops.
    var optimize = json["optimizeWaypointOrder"]?.GetValue<bool>() == true;
    var order = optimize ? NearestNeighbour(stops.Select(s => s!.Value).ToList()) : Enumerable.Range(0, stops.Count).ToList();
    var legs = Enumerable.Range(0, order.Count - 1).Select(k => Leg(stops[order[k]]!.Value, stops[order[k + 1]]!.Value)).Select(leg => new
    {
        distanceMeters = (int)Math.Round(leg.Meters),
        duration = $"{Math.Round(leg.Seconds)}s",
        polyline = new { encodedPolyline = EncodePolyline(leg.Points) },
        startLocation = new { latLng = new { latitude = leg.Points[0].Lat, longitude = leg.Points[0].Lng } },
        endLocation = new { latLng = new { latitude = leg.Points[^1].Lat, longitude = leg.Points[^1].Lng } },
        steps = leg.Steps.Select(s => new
        {
            distanceMeters = (int)Math.Round(s.Meters),
            staticDuration = $"{Math.Round(s.Seconds)}s",
            startLocation = new { latLng = new { latitude = s.Points[0].Lat, longitude = s.Points[0].Lng } },
            navigationInstruction = new { maneuver = s.Arrive ? "STRAIGHT" : "DEPART", instructions = s.Text },
        }),
    });
    // The visiting order of the intermediates, as indices into the request's intermediates.
    var optimized = optimize ? order.Skip(1).SkipLast(1).Select(i => i - 1) : null;
    return (200, new { routes = new[] { new { legs, optimizedIntermediateWaypointIndex = optimized } } });
}

// Azure Maps

static (int, object)? AzureRefusal(HttpListenerRequest request) =>
    string.IsNullOrWhiteSpace(request.Headers["subscription-key"] ?? request.QueryString["subscription-key"])
        ? (401, new { error = new { code = "401 Unauthorized", message = "Access denied due to invalid subscription key. Make sure to provide a valid key for an active subscription." } })
        : request.QueryString["api-version"] != "2025-01-01"
            ? (400, new { error = new { code = "InvalidApiVersionParameter", message = "The supported api-version is '2025-01-01'." } })
            : null;

static object AzurePoint(Pt p, object properties) => new { type = "Feature", geometry = new { type = "Point", coordinates = new[] { p.Lng, p.Lat } }, properties };

(int, object) AzureGeocode(HttpListenerRequest request)
{
    // Only api-version 2025-01-01 gets through AzureRefusal here; the Azure Maps Geocode service
    // also accepts 2023-06-01.
    if (AzureRefusal(request) is { } refusal) return refusal;
    var p = Locate(request.QueryString["query"]);
    return (200, new { type = "FeatureCollection", features = p is null ? [] : new[] { AzurePoint(p.Value, new { type = "Address" }) } });
}

(int, object) AzureRoute(HttpListenerRequest request, string text)
{
    if (AzureRefusal(request) is { } refusal) return refusal;
    var points = JsonNode.Parse(text)!["features"]!.AsArray()
        .Select(f => new Pt((double)f!["geometry"]!["coordinates"]![1]!, (double)f["geometry"]!["coordinates"]![0]!)).ToList();
    var legs = Enumerable.Range(0, points.Count - 1).Select(i => Leg(points[i], points[i + 1])).ToList();
    var features = points.Select((p, i) => AzurePoint(p, new { type = "Waypoint", order = new { inputIndex = i } })).ToList();
    features.AddRange(legs.SelectMany((leg, i) => leg.Steps.Select(step => AzurePoint(step.Points[0], new
    {
        type = "ManeuverPoint",
        instruction = new
        {
            text = step.Text,
            maneuverType = step.Arrive ? (i + 1 == legs.Count ? "ArriveFinish" : "ArriveIntermediateStop") : (i == 0 ? "DepartStart" : "DepartIntermediateStop"),
        },
        distanceInMeters = Math.Round(step.Meters),
        durationInSeconds = Math.Round(step.Seconds),
        routePathPoint = new { legIndex = i, pointIndex = step.Arrive ? leg.Points.Count - 1 : 0 },
    }))));
    // durationTrafficInSeconds always repeats the plain duration: the stub has no traffic, unlike
    // Azure Maps, where the two can differ.
    features.Add(new
    {
        type = "Feature",
        geometry = new { type = "MultiLineString", coordinates = legs.Select(leg => leg.Points.Select(p => new[] { p.Lng, p.Lat })) },
        properties = new
        {
            type = "RoutePath",
            legs = legs.Select((leg, i) => new
            {
                distanceInMeters = Math.Round(leg.Meters),
                durationInSeconds = Math.Round(leg.Seconds),
                durationTrafficInSeconds = Math.Round(leg.Seconds),
                routePathRange = new { legIndex = i },
            }),
        },
    });
    return (200, new { type = "FeatureCollection", features });
}

// MapQuest: failures come back as HTTP 200 with info.statuscode

static object MapQuestInfo(int code, params string[] messages) => new { statuscode = code, messages };

(int, object) MapQuestGeocode(HttpListenerRequest request)
{
    if (string.IsNullOrWhiteSpace(request.QueryString["key"])) return (200, new { info = MapQuestInfo(403, "The AppKey submitted with this request is invalid.") });
    var p = Locate(request.QueryString["location"]);
    var locations = p is null ? [] : new[] { new { latLng = new { lat = p.Value.Lat, lng = p.Value.Lng } } };
    return (200, new { info = MapQuestInfo(0), results = new[] { new { locations } } });
}

(int, object) MapQuestRoute(HttpListenerRequest request, string text, bool optimize)
{
    if (string.IsNullOrWhiteSpace(request.QueryString["key"])) return (200, new { info = MapQuestInfo(403, "The AppKey submitted with this request is invalid.") });
    var json = JsonNode.Parse(text)!;
    var stops = json["locations"]!.AsArray()
        .Select(l => l is JsonValue ? Locate((string?)l) : new Pt((double)l!["latLng"]!["lat"]!, (double)l["latLng"]!["lng"]!)).ToList();
    if (stops.Any(s => s is null))
        return (200, new { route = new { routeError = new { errorCode = 2, message = "" } }, info = MapQuestInfo(402, "We are unable to route with the given locations.") });
    // The optimised route keeps the first and last locations and gives the visiting order in
    // locationSequence. Distances are in the unit asked for: "k" kilometres, otherwise miles.
    var order = optimize ? NearestNeighbour(stops.Select(s => s!.Value).ToList()) : Enumerable.Range(0, stops.Count).ToList();
    var perUnit = (string?)json["options"]?["unit"] == "k" ? 1000 : 1609.344;
    var legs = Enumerable.Range(0, order.Count - 1).Select(k => Leg(stops[order[k]]!.Value, stops[order[k + 1]]!.Value)).ToList();
    var shape = legs.SelectMany((leg, k) => leg.Points.Skip(k == 0 ? 0 : 1)).SelectMany(p => new[] { p.Lat, p.Lng });
    return (200, new
    {
        route = new
        {
            legs = legs.Select(leg => new
            {
                distance = Math.Round(leg.Meters / perUnit, 3),
                time = (int)Math.Round(leg.Seconds),
                maneuvers = leg.Steps.Select(s => new
                {
                    narrative = s.Text,
                    distance = Math.Round(s.Meters / perUnit, 3),
                    time = (int)Math.Round(s.Seconds),
                    startPoint = new { lat = s.Points[0].Lat, lng = s.Points[0].Lng },
                    turnType = s.Arrive ? -1 : 0,
                }),
            }),
            shape = new { shapePoints = shape },
            locationSequence = order,
        },
        info = MapQuestInfo(0),
    });
}

// Apple Maps Server API

static object AppleError(string message) => new { error = new { message, details = Array.Empty<string>() } };

(int, object) AppleToken(HttpListenerRequest request)
{
    // Reads the Maps auth token's header and claims. The signature is not checked: no key is
    // registered here.
    var parts = Bearer(request)?.Split('.');
    JsonNode? header = null, claims = null;
    try { if (parts is { Length: 3 }) (header, claims) = (JsonNode.Parse(FromBase64Url(parts[0])), JsonNode.Parse(FromBase64Url(parts[1]))); }
    catch (Exception ex) when (ex is FormatException or JsonException) { }
    var valid = (string?)header?["alg"] == "ES256" && !string.IsNullOrWhiteSpace((string?)header?["kid"])
        && !string.IsNullOrWhiteSpace((string?)claims?["iss"])
        && claims?["exp"] is JsonValue exp && exp.TryGetValue(out long seconds) && DateTimeOffset.FromUnixTimeSeconds(seconds) > DateTimeOffset.UtcNow;
    if (!valid) return (401, AppleError("Not Authorized"));
    var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    appleTokens[token] = DateTimeOffset.UtcNow.AddSeconds(1800);
    return (200, new { accessToken = token, expiresInSeconds = 1800 });
}

bool AppleAuthorized(HttpListenerRequest request) =>
    Bearer(request) is { } token && appleTokens.TryGetValue(token, out var expires) && expires > DateTimeOffset.UtcNow;

static object AppleCoordinate(Pt p) => new { latitude = p.Lat, longitude = p.Lng };

(int, object) AppleGeocode(HttpListenerRequest request)
{
    if (!AppleAuthorized(request)) return (401, AppleError("Not Authorized"));
    var p = Locate(request.QueryString["q"]);
    return (200, new { results = p is null ? [] : new[] { new { coordinate = AppleCoordinate(p.Value) } } });
}

(int, object) AppleDirections(HttpListenerRequest request)
{
    if (!AppleAuthorized(request)) return (401, AppleError("Not Authorized"));
    if (Locate(request.QueryString["origin"]) is not { } from || Locate(request.QueryString["destination"]) is not { } to)
        return (404, AppleError("Could not find a location for the origin or destination."));
    var leg = Leg(from, to);
    return (200, new
    {
        origin = new { coordinate = AppleCoordinate(from) },
        destination = new { coordinate = AppleCoordinate(to) },
        routes = new[] { new { distanceMeters = Math.Round(leg.Meters), durationSeconds = Math.Round(leg.Seconds), stepIndexes = new[] { 0, 1 } } },
        steps = leg.Steps.Select((s, i) => new
        {
            stepPathIndex = i, distanceMeters = Math.Round(s.Meters), durationSeconds = Math.Round(s.Seconds), instructions = s.Text,
        }),
        stepPaths = leg.Steps.Select(s => s.Points.Select(AppleCoordinate)),
    });
}

static string? Bearer(HttpListenerRequest request) =>
    request.Headers["Authorization"] is { } value && value.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? value[7..].Trim() : null;

static string FromBase64Url(string text)
{
    var s = text.Replace('-', '+').Replace('_', '/');
    return Encoding.UTF8.GetString(Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=')));
}

// Geocoding and straight-line geometry

Pt? Locate(string? text)
{
    if (string.IsNullOrWhiteSpace(text)) return null;
    var parts = text.Split(',');
    if (parts.Length == 2 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
        && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lng))
        return lat is >= -90 and <= 90 && lng is >= -180 and <= 180 ? new Pt(lat, lng) : null;
    return gazetteer.TryGetValue(text.Trim(), out var p) ? p : null;
}

static double Num(string text) => double.Parse(text, CultureInfo.InvariantCulture);

static double Haversine(Pt a, Pt b)
{
    static double Rad(double d) => d * Math.PI / 180;
    var h = Math.Pow(Math.Sin(Rad(b.Lat - a.Lat) / 2), 2) + Math.Cos(Rad(a.Lat)) * Math.Cos(Rad(b.Lat)) * Math.Pow(Math.Sin(Rad(b.Lng - a.Lng) / 2), 2);
    return 2 * 6371008.8 * Math.Asin(Math.Sqrt(h));
}

// A leg is a straight line of eleven points, with a step heading toward the next stop (named by its
// gazetteer address, else its coordinates) and one arriving there.
LegPlan Leg(Pt from, Pt to)
{
    var name = gazetteer.FirstOrDefault(entry => entry.Value == to).Key ?? $"{to.Lat},{to.Lng}";
    var points = Enumerable.Range(0, 11)
        .Select(i => new Pt(Math.Round(from.Lat + (to.Lat - from.Lat) * i / 10, 6), Math.Round(from.Lng + (to.Lng - from.Lng) * i / 10, 6))).ToList();
    var meters = Haversine(from, to);
    var bearing = Math.Atan2(to.Lng - from.Lng, (to.Lat - from.Lat) / Math.Cos(from.Lat * Math.PI / 180)) * 180 / Math.PI;
    var heading = new[] { "north", "northeast", "east", "southeast", "south", "southwest", "west", "northwest" }[(int)Math.Round((bearing + 360) % 360 / 45) % 8];
    return new LegPlan(meters, meters / MetersPerSecond, points,
    [
        new StepPlan($"Head {heading} toward {name}", meters, meters / MetersPerSecond, points, false),
        new StepPlan($"Arrive at {name}", 0, 0, [to], true),
    ]);
}

// Visits the intermediate stops nearest-first from the origin; the first and last stops stay put.
static List<int> NearestNeighbour(List<Pt> points)
{
    var order = new List<int> { 0 };
    var left = Enumerable.Range(1, points.Count - 2).ToList();
    while (left.Count > 0)
    {
        var next = left.MinBy(i => Haversine(points[order[^1]], points[i]));
        order.Add(next);
        left.Remove(next);
    }
    order.Add(points.Count - 1);
    return order;
}

static string EncodePolyline(IEnumerable<Pt> points)
{
    var text = new StringBuilder();
    long lastLat = 0, lastLng = 0;
    foreach (var p in points)
    {
        long lat = (long)Math.Round(p.Lat * 1e5), lng = (long)Math.Round(p.Lng * 1e5);
        foreach (var delta in new[] { lat - lastLat, lng - lastLng })
        {
            var value = delta < 0 ? ~(delta << 1) : delta << 1;
            for (; value >= 0x20; value >>= 5) text.Append((char)((0x20 | (value & 0x1f)) + 63));
            text.Append((char)(value + 63));
        }
        (lastLat, lastLng) = (lat, lng);
    }
    return text.ToString();
}

readonly record struct Pt(double Lat, double Lng);

record StepPlan(string Text, double Meters, double Seconds, List<Pt> Points, bool Arrive);

record LegPlan(double Meters, double Seconds, List<Pt> Points, List<StepPlan> Steps);
