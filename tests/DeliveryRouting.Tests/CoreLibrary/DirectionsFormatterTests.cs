/*
 * Checks the directions formatter's distance and duration strings. It also checks that its
 * Markdown output parses back through MarkdownParser with user text kept literal, and that the
 * plain-text form carries the same content.
 */
using DeliveryRouting.Core.Abstractions;
using DeliveryRouting.Core.Models;
using DeliveryRouting.Core.Services;

namespace DeliveryRouting.Tests.CoreLibrary;

public class DirectionsFormatterTests
{
    private readonly IDirectionsFormatter _formatter = CoreTestServices.Get<IDirectionsFormatter>();

    /// <summary>
    /// Under a kilometre stays in metres, and 12,345 m rounds to 12.3 km. 100 m is about 328.08 ft,
    /// shown as 328 ft, and 16,093.44 m is exactly 10 miles.
    /// </summary>
    [Theory]
    [InlineData(950, DistanceUnit.Kilometers, "950 m")]
    [InlineData(12_345, DistanceUnit.Kilometers, "12.3 km")]
    [InlineData(100, DistanceUnit.Miles, "328 ft")]
    [InlineData(16_093.44, DistanceUnit.Miles, "10.0 mi")]
    public void FormatDistance_UsesTheUnitAndItsShortForm(double meters, DistanceUnit unit, string expected) =>
        Assert.Equal(expected, _formatter.FormatDistance(meters, unit));

    /// <summary>
    /// After hours, minutes are padded to two digits, and 20 seconds still shows as 1 min.
    /// </summary>
    [Theory]
    [InlineData(45 * 60, "45 min")]
    [InlineData(65 * 60, "1 h 05 min")]
    [InlineData(20, "1 min")]
    public void FormatDuration_GivesMinutesThenHours(int seconds, string expected) =>
        Assert.Equal(expected, _formatter.FormatDuration(TimeSpan.FromSeconds(seconds)));

    [Fact]
    public void Markdown_IsReadBackByTheParserWithUserTextLiteral()
    {
        var start = new RouteStop(StopKind.Start, "Depot", "1 Main", new Delivery(), new GeoPoint(0, 0));
        // Characters Markdown would treat as syntax (*, |, # and notes opening with a bullet or
        // numbered marker) must come back as plain text.
        var first = new Delivery { Name = "A*B | C", Address = "2 Elm", Notes = "- back door\n1. knock" };
        var second = new Delivery { Name = "Unit #", Address = "3 Oak" };
        RouteStop Stop(Delivery d) => new(StopKind.Delivery, d.DisplayName, d.Address, d, null);
        RouteStep Step(string text, double meters) => new(text, meters, TimeSpan.FromMinutes(1), null, null);
        // Legs of 1,500 m and 400 m give the 1.9 km total, and 5 plus 70 minutes give 1 h 15 min.
        var result = new RouteResult
        {
            Provider = MapProvider.Google,
            Stops = [start, Stop(first), Stop(second)],
            Legs = [new(start, Stop(first), 1500, TimeSpan.FromMinutes(5), [Step("Head **north**", 1500), Step("Arrive", 0)]),
                    new(Stop(first), Stop(second), 400, TimeSpan.FromMinutes(70), [])],
            Path = [],
            OptimizationMethod = "Straight-line",
            Warnings = ["Tolls ignored"],
            CalculatedAt = new DateTimeOffset(2025, 3, 4, 8, 30, 0, TimeSpan.Zero),
        };

        var blocks = MarkdownParser.Parse(_formatter.Format(result, asMarkdown: true));

        string Text(IEnumerable<MarkdownRun> runs) => MarkdownParser.ToPlainText(runs);
        // The title carries CalculatedAt, and each leg gets a numbered level-2 heading.
        Assert.Equal(
            [(1, "Delivery route — 2025-03-04 08:30"), (2, "1. Depot → A*B | C"), (2, "2. A*B | C → Unit #")],
            blocks.OfType<MarkdownHeading>().Select(h => (h.Level, Text(h.Text))));
        var totals = Assert.IsType<MarkdownParagraph>(blocks[1]);
        Assert.Equal(["Total distance: 1.9 km", "Driving time: 1 h 15 min", "Deliveries: 2", "Stop order: Straight-line"], totals.Lines.Select(Text));
        Assert.Equal(MarkdownStyle.Bold, totals.Lines[0][0].Style);
        var table = Assert.Single(blocks.OfType<MarkdownTable>());
        // Columns 3 and 4, distance and time, are right-aligned.
        Assert.Equal(MarkdownAlignment.Right, table.Alignments[3]);
        Assert.Equal(MarkdownAlignment.Right, table.Alignments[4]);
        Assert.Equal(["2", "A*B | C", "Unit #", "400 m", "1 h 10 min"], table.Rows[1].Select(Text));
        // The step's own asterisks stay literal, and the zero-metre Arrive step shows no distance.
        Assert.Equal(["1. Head **north** (1.5 km)", "2. Arrive"], blocks.OfType<MarkdownListItem>().Select(i => i.Marker + " " + Text(i.Text)));
        // Warnings and delivery notes come out as quotes, with the notes keeping their line break.
        Assert.Equal(
            [["Note: Tolls ignored"], ["Delivery notes: - back door", "1. knock"]],
            blocks.OfType<MarkdownParagraph>().Where(p => p.IsQuote).Select(p => p.Lines.Select(Text)));

        // The plain-text form indents steps and notes under each leg line.
        var text = _formatter.Format(result, asMarkdown: false);
        Assert.Contains("1. Depot → A*B | C — 1.5 km, 5 min", text);
        Assert.Contains("   1. Head **north** (1.5 km)", text);
        Assert.Contains("   Delivery notes: - back door", text);
    }
}
