using DeliveryRouting.Core.Models;

namespace DeliveryRouting.Core.Abstractions;

/// <summary>
/// Renders a <see cref="RouteResult"/> as driver-friendly directions, as plain text or Markdown,
/// with the distance unit chosen in the UI.
/// </summary>
public interface IDirectionsFormatter
{
    /// <summary>
    /// Takes metres, which every model stores, and converts them only for display in the chosen
    /// unit.
    /// </summary>
    string FormatDistance(double meters, DistanceUnit unit);

    /// <summary>
    /// Used for leg durations and for RouteResult.TotalDuration.
    /// </summary>
    string FormatDuration(TimeSpan duration);

    /// <summary>Plain-text directions.</summary>
    string ToText(RouteResult result);

    /// <summary>Markdown rendering of the same content.</summary>
    string ToMarkdown(RouteResult result);

    /// <summary>Convenience dispatcher used by the UI / CLI.</summary>
    string Format(RouteResult result, bool asMarkdown);
}
