/*
 * Decodes an encoded polyline into points, where each point is stored as latitude and longitude
 * deltas from the previous point.
 */
using DeliveryRouting.Core.Models;

namespace DeliveryRouting.Core.Services;

public static class PolylineDecoder
{
    public static IReadOnlyList<GeoPoint> Decode(string? encoded, int precision = 5)
    {
        var result = new List<GeoPoint>();
        if (string.IsNullOrEmpty(encoded))
        {
            return result;
        }
        // With the default precision of 5, the integer sums are divided by 100000.
        var factor = Math.Pow(10, precision);
        var index = 0;
        var latitude = 0;
        var longitude = 0;
        while (index < encoded.Length)
        {
            latitude += ReadValue(encoded, ref index);
            longitude += ReadValue(encoded, ref index);
            result.Add(new GeoPoint(latitude / factor, longitude / factor));
        }
        return result;
    }

    private static int ReadValue(string encoded, ref int index)
    {
        var result = 0;
        var shift = 0;
        int value;
        do
        {
            if (index >= encoded.Length)
            {
                throw new FormatException("Encoded polyline is truncated.");
            }
            // Each character minus 63 gives five data bits plus a continuation bit, 0x20. The low
            // bit of the result is the sign, so 'A' (65) gives +1 and '@' (64) gives -1, and "A@"
            // decodes to (0.00001, -0.00001).
            value = encoded[index++] - 63;
            result |= (value & 0x1F) << shift;
            shift += 5;
        } while (value >= 0x20);
        return ((result & 1) == 0) ? result >> 1 : ~(result >> 1);
    }
}
