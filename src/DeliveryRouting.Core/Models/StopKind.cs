namespace DeliveryRouting.Core.Models;

/// <summary>Where in the visiting sequence a <see cref="RouteStop"/> sits.</summary>
public enum StopKind
{
    /// <summary>
    /// A route's Stops list opens with Start, ends with End, and has deliveries between.
    /// </summary>
    Start,
    Delivery,
    End
}
