using System.Globalization;

namespace DeliveryRouting.Core.Models;

/// <summary>A map pin: a position plus a short visible label, a longer hover/accessible title, and the role of the stop it represents.</summary>
public sealed record MapMarker(string Label, string Title, GeoPoint Location, StopKind Kind);

/// <summary>Everything needed to draw the route on a slippy map: the (possibly thinned) road geometry for the polyline and one pin per distinct route stop. The library supplies coordinates only and does not import tiles or take a map-SDK dependency.</summary>
public sealed record MapViewModel(
    IReadOnlyList<GeoPoint> Path,
    IReadOnlyList<MapMarker> Markers,
    GeoPoint DefaultCenter)
{
    /// <summary>Cap for the drawn polyline. Long dense geometries are thinned before drawing (see <see cref="FromResult"/>); the markers remain exact.</summary>
    public const int MaxPathPoints = 20_000;

    /// <summary>An empty view centred on <paramref name="center"/>, used before any route is computed.</summary>
    public static MapViewModel Empty(GeoPoint center) => new([], [], center);

    /// <summary>Builds the view model for a computed <paramref name="result"/>, deriving the polyline from its route geometry and pins from its stops (skipping any stop that has no map location).</summary>
    public static MapViewModel FromResult(RouteResult result, GeoPoint defaultCenter)
    {
        ArgumentNullException.ThrowIfNull(result);
        var markers = new List<MapMarker>();
        // Counts only deliveries that have a location, because stops without one are skipped
        // before numbering. Pin numbers therefore stay consecutive.
        var deliveryNumber = 0;
        foreach (var stop in result.Stops)
        {
            if (stop.Location is not GeoPoint point) continue;
            var label = stop.Kind switch
            {
                StopKind.Start => "S",
                StopKind.End => "E",
                _ => (++deliveryNumber).ToString(CultureInfo.InvariantCulture),
            };
            // On a closed tour the end sits where the first pin already is, so a second pin would
            // be drawn on top of it.
            if (stop.Kind == StopKind.End && markers.Count > 0 && markers[0].Location == point) continue;
            markers.Add(new MapMarker(label, $"{label}. {stop.Label} — {stop.Address}", point, stop.Kind));
        }
        return new MapViewModel(Thin(result.Path), markers, defaultCenter);
    }

    /// <summary>Thins a dense polyline to at most <see cref="MaxPathPoints"/> points by stride sampling (a few hundred thousand coordinates would be slow to draw). The first and last points are kept so a closed route still closes; the markers are unaffected.</summary>
    private static IReadOnlyList<GeoPoint> Thin(IReadOnlyList<GeoPoint> path)
    {
        // Short paths are returned as the same list, not copied.
        if (path.Count <= MaxPathPoints) return path;
        // Example: 50,000 points gives a stride of 2.5, which samples indices 0, 2, 5, 7 and so
        // on, about 20,000 points.
        var stride = path.Count / (double)MaxPathPoints;
        // The extra slot is for the final point appended after sampling.
        var thinned = new List<GeoPoint>(MaxPathPoints + 1);
        for (double index = 0; index < path.Count; index += stride) thinned.Add(path[(int)index]);
        thinned.Add(path[path.Count - 1]);
        return thinned;
    }
}
