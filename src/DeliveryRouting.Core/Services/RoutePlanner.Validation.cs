/*
 * Checks a route request in a fixed order and throws on the first rule broken, so the user sees
 * one message at a time: start first, then delivery count, then each delivery in list order.
 */
using DeliveryRouting.Core.Exceptions;
using DeliveryRouting.Core.Models;

namespace DeliveryRouting.Core.Services;

/// <summary>The validation half of <see cref="RoutePlanner"/>: refuses a request no provider could route.</summary>
public sealed partial class RoutePlanner
{
    /// <summary>Throws <see cref="RouteValidationException"/> with a message the user can act on.</summary>
    internal static void Validate(RouteRequest request)
    {
        // A blank start address is accepted when a start location is present.
        if (string.IsNullOrWhiteSpace(request.StartAddress) && request.StartLocation is null)
        {
            throw new RouteValidationException("Enter a start address.");
        }

        if (request.Deliveries.Count == 0)
        {
            throw new RouteValidationException("Add at least one delivery.");
        }

        // Checked before the loop, so an oversized list fails without each delivery being
        // inspected.
        if (request.Deliveries.Count > MaxDeliveries)
        {
            throw new RouteValidationException(
                $"A route can have at most {MaxDeliveries} deliveries; this one has {request.Deliveries.Count}.");
        }

        for (var i = 0; i < request.Deliveries.Count; i++)
        {
            var delivery = request.Deliveries[i];
            if (string.IsNullOrWhiteSpace(delivery.Address) && delivery.Location is null)
            {
                // The number is 1-based, so the second delivery reads as Delivery 2.
                throw new RouteValidationException(
                    $"Delivery {i + 1} ({delivery.DisplayName}) has no address or valid location.");
            }
        }
    }
}
