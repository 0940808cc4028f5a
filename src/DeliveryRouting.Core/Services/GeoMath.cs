/*
 * Computes the great-circle distance between two points with the haversine formula on a sphere of
 * fixed radius, with no ellipsoid or altitude taken into account.
 */
using DeliveryRouting.Core.Models;

namespace DeliveryRouting.Core.Services;

/// <summary>Straight-line geometry on the Earth's surface.</summary>
public static class GeoMath
{
    private const double EarthRadiusMeters = 6_371_008.8;

    /// <summary>Great-circle distance in metres (haversine).</summary>
    public static double DistanceMeters(GeoPoint a, GeoPoint b)
    {
        static double Radians(double degrees) => degrees * Math.PI / 180d;
        var dLat = Radians(b.Latitude - a.Latitude);
        var dLon = Radians(b.Longitude - a.Longitude);
        var h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                + Math.Cos(Radians(a.Latitude)) * Math.Cos(Radians(b.Latitude)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // Rounding can push the square root slightly above 1 for near-antipodal points, and Asin
        // would then return NaN, so the root is clamped at 1.
        return 2 * EarthRadiusMeters * Math.Asin(Math.Min(1, Math.Sqrt(h)));
    }
}
