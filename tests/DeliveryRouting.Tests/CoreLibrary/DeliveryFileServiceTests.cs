/*
 * Checks the delivery file service resolved from CoreTestServices: a write-then-read round trip,
 * reading columns by header name, and errors that name the offending line.
 */
using DeliveryRouting.Core.Abstractions;
using DeliveryRouting.Core.Exceptions;
using DeliveryRouting.Core.Models;

namespace DeliveryRouting.Tests.CoreLibrary;

public class DeliveryFileServiceTests
{
    private readonly IDeliveryFileService _files = CoreTestServices.Get<IDeliveryFileService>();

    /// <summary>
    /// Projects a delivery to its fields so the sequences can be compared element by element.
    /// </summary>
    private static object?[] Fields(Delivery d) => [d.Name, d.Address, d.Notes, d.Latitude, d.Longitude];

    [Fact]
    public void Write_ThenRead_GivesBackTheSameDeliveries()
    {
        // Quotes, a comma, a tab and a CRLF in the notes, an empty name and a pin without an
        // address must all survive the round trip.
        Delivery[] deliveries =
        [
            new() { Name = "Ann \"A\" Lee", Address = "1 Main St, Unit 2", Notes = "Gate\tcode 4\r\nRing twice", Latitude = 43.6532, Longitude = -79.3832 },
            new() { Name = "", Address = "2 Elm Ave" },
            new() { Name = "Pin only", Latitude = -33.8688, Longitude = 151.2093 },
        ];
        var writer = new StringWriter();
        _files.Write(writer, deliveries);

        Assert.StartsWith("Name\tAddress\tNotes\tLatitude\tLongitude", writer.ToString());
        var read = _files.Read(new StringReader(writer.ToString()));
        Assert.Equal(deliveries.Select(Fields), read.Select(Fields));
    }

    [Fact]
    public void Read_FindsColumnsByNameAndReadsQuotedCommaFields()
    {
        // Header names match in any order, ignoring case and spaces. The Extra column is ignored,
        // and blank and whitespace-only lines are skipped. A quoted field turns doubled quotes
        // into one and keeps its line break. The short last row leaves Name empty and the
        // coordinates null.
        var read = _files.Read(new StringReader(
            "LONGITUDE, address ,Extra,name,Latitude\n\n-79.5,\"5 Oak St, \"\"Rear\"\"\nDoor\",x,Bo,43.25\r\n \r\n,\"6 Pine\"\n"));

        Assert.Equal(
            [["Bo", "5 Oak St, \"Rear\"\nDoor", null, 43.25, -79.5], ["", "6 Pine", null, null, null]],
            read.Select(Fields));
    }

    [Theory]
    [InlineData("Name,Street\nA,1 Main", "Line 1: the header has no Address column.")]
    [InlineData("Name,Address,Notes\nA,1 Main,\"two\nlines\"\n\nB,,x", "Line 5: a delivery needs an address or both latitude and longitude.")]
    [InlineData("Address\tLatitude\tLongitude\n1 Main\t43,5\t-79", "Line 2: Latitude \"43,5\" is not a number.")]
    public void Read_RefusesABadFileNamingTheLine(string content, string message)
    {
        var error = Assert.Throws<RouteValidationException>(() => _files.Read(new StringReader(content)));
        Assert.StartsWith(message, error.Message);
    }
}
