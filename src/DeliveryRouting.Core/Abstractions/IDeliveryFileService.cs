using DeliveryRouting.Core.Models;

namespace DeliveryRouting.Core.Abstractions;

/// <summary>
/// Reads and writes the tab-separated delivery format (see <see cref="Models.Delivery"/>).
/// </summary>
public interface IDeliveryFileService
{
    /// <summary>
    /// Parses a delimited file into deliveries. The first row is treated as a header.
    /// </summary>
    IReadOnlyList<Delivery> Read(TextReader reader);

    /// <summary>Writes deliveries with a header row, ready to round-trip through <see cref="Read"/>.</summary>
    void Write(TextWriter writer, IEnumerable<Delivery> deliveries);
}
