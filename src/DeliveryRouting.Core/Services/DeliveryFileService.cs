using System.Globalization;
using System.Text;
using DeliveryRouting.Core.Abstractions;
using DeliveryRouting.Core.Exceptions;
using DeliveryRouting.Core.Models;

namespace DeliveryRouting.Core.Services;

/// <summary>
/// Reads comma- or tab-separated delivery files and writes the tab-separated form. Columns are
/// found by header name, fields may be double-quoted and numbers use the invariant culture.
/// </summary>
public sealed class DeliveryFileService : IDeliveryFileService
{
    private static readonly string[] Columns = ["Name", "Address", "Notes", "Latitude", "Longitude"];

    /// <inheritdoc />
    public IReadOnlyList<Delivery> Read(TextReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        var rows = ReadRows(reader.ReadToEnd());
        // An empty file has no header, so it is refused like a header without Address.
        var header = rows.Count > 0 ? rows[0].Fields : [];
        int Column(string name) => header.FindIndex(h => string.Equals(h.Trim(), name, StringComparison.OrdinalIgnoreCase));
        var nameColumn = Column("Name");
        var addressColumn = Column("Address");
        var notesColumn = Column("Notes");
        var latitudeColumn = Column("Latitude");
        var longitudeColumn = Column("Longitude");
        if (addressColumn < 0)
        {
            throw new RouteValidationException(
                "Line " + (rows.Count > 0 ? rows[0].Line : 1) + ": the header has no Address column. " +
                "Expected columns: " + string.Join(", ", Columns) + ".");
        }

        var deliveries = new List<Delivery>(rows.Count);
        foreach (var (line, fields) in rows.Skip(1))
        {
            // A short row leaves its missing columns empty.
            string Field(int index) => index >= 0 && index < fields.Count ? fields[index].Trim() : string.Empty;
            var delivery = new Delivery
            {
                Name = Field(nameColumn),
                Address = Field(addressColumn),
                Notes = Field(notesColumn) is { Length: > 0 } text ? text : null,
                Latitude = ParseCoordinate(Field(latitudeColumn), "Latitude", line),
                Longitude = ParseCoordinate(Field(longitudeColumn), "Longitude", line),
            };
            if (delivery.Address.Length == 0 && delivery.Location is null)
            {
                throw new RouteValidationException(
                    $"Line {line}: a delivery needs an address or both latitude and longitude.");
            }

            deliveries.Add(delivery);
        }

        return deliveries;
    }

    /// <inheritdoc />
    public void Write(TextWriter writer, IEnumerable<Delivery> deliveries)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(deliveries);
        writer.WriteLine(string.Join("\t", Columns));
        foreach (var delivery in deliveries)
        {
            writer.WriteLine(string.Join("\t",
                Quote(delivery.Name),
                Quote(delivery.Address),
                Quote(delivery.Notes ?? string.Empty),
                delivery.Latitude?.ToString("R", CultureInfo.InvariantCulture),
                delivery.Longitude?.ToString("R", CultureInfo.InvariantCulture)));
        }
    }

    private static double? ParseCoordinate(string text, string column, int line)
    {
        if (text.Length == 0) return null;
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : throw new RouteValidationException($"Line {line}: {column} \"{text}\" is not a number.");
    }

    /// <summary>Quotes a field that holds a tab, a quote or a line break, doubling its quotes.</summary>
    private static string Quote(string value) =>
        value.IndexOfAny(['\t', '"', '\r', '\n']) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Splits the text into records, each with the line it starts on. The delimiter is a tab when
    /// the header line holds one, else a comma. Records whose fields are all blank are skipped.
    /// </summary>
    private static List<(int Line, List<string> Fields)> ReadRows(string text)
    {
        var headerLine = text.Split('\r', '\n').FirstOrDefault(l => !string.IsNullOrWhiteSpace(l)) ?? string.Empty;
        var delimiter = headerLine.Contains('\t') ? '\t' : ',';
        var rows = new List<(int Line, List<string> Fields)>();
        var fields = new List<string>();
        var field = new StringBuilder();
        var line = 1;
        var rowLine = 1;
        var quoted = false;

        void EndRow()
        {
            fields.Add(field.ToString());
            field.Clear();
            if (fields.Any(f => !string.IsNullOrWhiteSpace(f))) rows.Add((rowLine, fields.ToList()));
            fields.Clear();
        }

        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            var crlf = c == '\r' && i + 1 < text.Length && text[i + 1] == '\n';
            if (quoted)
            {
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') field.Append(text[++i]);
                else if (c == '"') quoted = false;
                else
                {
                    // A line break inside quotes is kept in the field but still counts as a line.
                    if (c == '\n' || (c == '\r' && !crlf)) line++;
                    field.Append(c);
                }
            }
            // A quote opens a quoted field only at the field's start; elsewhere it is text.
            else if (c == '"' && field.Length == 0) quoted = true;
            else if (c == delimiter)
            {
                fields.Add(field.ToString());
                field.Clear();
            }
            else if (c is '\r' or '\n')
            {
                if (crlf) i++;
                EndRow();
                rowLine = ++line;
            }
            else field.Append(c);
        }

        EndRow();
        return rows;
    }
}
