using DeliveryRouting.Core.Abstractions;
using DeliveryRouting.Core.Models;

namespace DeliveryRouting.Core.Services;

/// <summary>
/// Nearest-neighbour construction followed by repeated forward-segment 2-opt, with the
/// route's first and (when present) last node held in place. O(n²) per improvement pass,
/// which is comfortable at the library's route-size cap.
/// </summary>
public sealed class RouteOptimizer : IRouteOptimizer
{
    /// <summary>Safety cap on improvement passes, for pathological floating-point cases.</summary>
    private const int MaxImprovementPasses = 200;

    /// <summary>Minimum improvement (metres) accepted by a 2-opt move, to avoid float noise.</summary>
    private const double Epsilon = 1e-6;

    /// <inheritdoc />
    public IReadOnlyList<int> Optimize(IReadOnlyList<GeoPoint> points, bool fixedEnd)
    {
        ArgumentNullException.ThrowIfNull(points);

        var count = points.Count;
        // With a fixed end, both the first and last points stay in place. Fewer than two movable
        // points leaves nothing to reorder; for example, 3 points with a fixed end leave one
        // interior stop.
        var interiorCount = fixedEnd ? count - 2 : count - 1;
        if (interiorCount < 2)
        {
            // A route with no swappable stops is already optimal.
            return Enumerable.Range(0, count).ToArray();
        }

        // The matrix is symmetric with a zero diagonal. The 2-opt gain below relies on that
        // symmetry, because a reversed run's inner edges keep their lengths.
        var distances = BuildMatrix(points);
        var tour = BuildNearestNeighbourTour(distances, count, fixedEnd);
        ImproveWithTwoOpt(tour, distances, fixedEnd);
        return tour;
    }

    private static double[,] BuildMatrix(IReadOnlyList<GeoPoint> points)
    {
        var count = points.Count;
        var matrix = new double[count, count];
        for (var i = 0; i < count; i++)
        {
            for (var j = i + 1; j < count; j++)
            {
                var meters = GeoMath.DistanceMeters(points[i], points[j]);
                matrix[i, j] = meters;
                matrix[j, i] = meters;
            }
        }

        return matrix;
    }

    private static List<int> BuildNearestNeighbourTour(double[,] distances, int count, bool fixedEnd)
    {
        var interiorCount = fixedEnd ? count - 2 : count - 1;
        // Candidates are indices 1..interiorCount. This excludes the start and, with a fixed end,
        // the last index, which is appended after the loop.
        var remaining = new HashSet<int>(Enumerable.Range(1, interiorCount));
        var tour = new List<int>(count) { 0 };

        while (remaining.Count > 0)
        {
            var current = tour[^1];
            var next = remaining.MinBy(candidate => distances[current, candidate]);
            tour.Add(next);
            remaining.Remove(next);
        }

        if (fixedEnd)
        {
            tour.Add(count - 1);
        }

        return tour;
    }

    private static void ImproveWithTwoOpt(List<int> tour, double[,] distances, bool fixedEnd)
    {
        // This is the highest position 2-opt may move: second-to-last when the end is fixed,
        // otherwise the last.
        var lastMovable = fixedEnd ? tour.Count - 2 : tour.Count - 1;
        var improved = true;
        var pass = 0;

        // Stops after a pass with no improving move, or after MaxImprovementPasses passes.
        while (improved && pass++ < MaxImprovementPasses)
        {
            improved = false;

            // Position 0 is always the first point; it never moves.
            for (var i = 1; i < lastMovable; i++)
            {
                for (var j = i + 1; j <= lastMovable; j++)
                {
                    var a = tour[i - 1];
                    var b = tour[i];
                    var c = tour[j];
                    // Without a fixed end, a run reversed up to the final position has no outgoing
                    // edge, so only the entering edge changes.
                    var hasBridge = j + 1 < tour.Count;

                    // Reversing tour[i..j] swaps edges a-b and c-next for a-c and b-next. For
                    // example, 10 + 8 before against 6 + 7 after saves 5 metres.
                    var before = distances[a, b] + (hasBridge ? distances[c, tour[j + 1]] : 0d);
                    var after = distances[a, c] + (hasBridge ? distances[b, tour[j + 1]] : 0d);

                    if (after + Epsilon < before)
                    {
                        // Reverses j - i + 1 elements, so i = 2, j = 4 flips positions 2, 3 and 4.
                        // Later comparisons in the same pass read the updated tour.
                        tour.Reverse(i, j - i + 1);
                        improved = true;
                    }
                }
            }
        }
    }
}
