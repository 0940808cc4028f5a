using DeliveryRouting.Core.Models;

namespace DeliveryRouting.Core.Abstractions;

/// <summary>
/// The single place the "should stops be reordered?" decision lives.
///
/// <para>Recalculation calls this with exactly the stops it is about to route and uses the result
/// verbatim, so maps, the saved route and printed directions all show the same sequence.</para>
/// </summary>
public interface IRouteOptimizer
{
    /// <summary>
    /// Returns a visiting order over <paramref name="points"/> as a permutation of its indices;
    /// <paramref name="fixedEnd"/> says whether the last point must stay last.
    /// </summary>
    IReadOnlyList<int> Optimize(IReadOnlyList<GeoPoint> points, bool fixedEnd);
}
