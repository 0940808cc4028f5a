namespace DeliveryRouting.Core.Models;

/// <summary>What one routing provider supports; the planner and the UI read it before relying on a feature.</summary>
public sealed record ProviderCapabilities(
    int MaxStopsPerRequest,
    bool SupportsWaypointOptimization,
    bool SupportsAvoidTolls,
    bool SupportsAvoidHighways,
    bool SupportsAvoidFerries,
    bool SupportsTraffic);
