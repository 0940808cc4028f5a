using DeliveryRouting.Core.Abstractions;
using DeliveryRouting.Core.Models;

namespace DeliveryRouting.Tests.CoreLibrary;

public class RouteOptimizerTests
{
    [Theory]
    // Nearest neighbour goes 0→1→2→3; 2-opt swaps 1 and 2, which is shorter.
    [InlineData(false, new[] { 0, 0.01, -0.015, 0.05 }, new[] { 0, 2, 1, 3 })]
    // The last point stays last although it lies nearest the start.
    [InlineData(true, new[] { 0, 0.02, 0.01, -0.01 }, new[] { 0, 2, 1, 3 })]
    // One interior stop between a fixed start and end leaves nothing to reorder.
    [InlineData(true, new[] { 0, 0.05, 0.01 }, new[] { 0, 1, 2 })]
    public void Optimize_KeepsTheStartFirstAndShortensTheTour(bool fixedEnd, double[] longitudes, int[] expected)
    {
        var optimizer = CoreTestServices.Get<IRouteOptimizer>();
        var order = optimizer.Optimize(longitudes.Select(l => new GeoPoint(0, l)).ToList(), fixedEnd);
        Assert.Equal(expected, order);
    }
}
