/*
 * Lists the distance units that directions can be shown in.
 */
namespace DeliveryRouting.Core.Models;

/// <summary>
/// Passed to IDirectionsFormatter.FormatDistance to choose how metres are rendered.
/// </summary>
public enum DistanceUnit { Kilometers, Miles }
