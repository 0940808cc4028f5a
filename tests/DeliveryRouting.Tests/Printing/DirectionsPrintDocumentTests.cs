using System.Collections;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Reflection;
using System.Runtime.InteropServices;
using DeliveryRouting.Core.Models;
using DeliveryRouting.Core.Services;
using DeliveryRouting.WinForms.Printing;

namespace DeliveryRouting.Tests.Printing;

/// <summary>
/// Lays directions out through a PreviewPrintController against the default CUPS queue (the PDF
/// queue that scripts/pdf-printer.sh sets up), with the document built as DirectionsPrinter builds
/// it, and reads back the items the document placed on each page.
/// </summary>
public sealed class DirectionsPrintDocumentTests
{
    private static readonly DirectionsFormatter Formatter = new();

    /// <summary>30 deliveries, one to five steps a leg, some long labels and some notes.</summary>
    private static RouteResult LongRoute()
    {
        var stops = Enumerable.Range(0, 31).Select(i => new RouteStop(
            i == 0 ? StopKind.Start : StopKind.Delivery,
            i == 0 ? "Depot" : $"Stop {i}" + (i % 7 == 0 ? " at the far end of the industrial estate, loading bay behind the warehouse" : ""),
            $"{i} Main Street",
            new Delivery { Name = $"Stop {i}", Address = $"{i} Main Street", Notes = i % 4 == 0 ? "Ring twice; leave with the neighbour if nobody answers." : null },
            null)).ToList();
        var legs = stops.Skip(1).Select((to, i) => new RouteLeg(stops[i], to, 1000 + i * 150, TimeSpan.FromMinutes(3 + i),
            Enumerable.Range(1, i % 5 + 1).Select(s => new RouteStep($"Continue on Road {s} towards {to.Label}", 200 * s, TimeSpan.FromMinutes(1), null, null)).ToList()))
            .ToList();
        return new RouteResult { Provider = MapProvider.Google, Stops = stops, Legs = legs, Path = [] };
    }

    /// <summary>As DirectionsPrinter.CreateDocument: page settings over the shared printer settings.</summary>
    private static DirectionsPrintDocument Document(string content, bool asMarkdown)
    {
        PrinterSettings printerSettings = new();
        return new DirectionsPrintDocument(content, asMarkdown, "Delivery route", "30 deliveries")
        {
            PrinterSettings = printerSettings,
            DefaultPageSettings = new PageSettings(printerSettings)
        };
    }

    /// <summary>
    /// The previewed page images, the document's own pages of items, and the height left for them
    /// on the first and on later pages: the margins less the footer's two lines, and on later pages
    /// less the repeated header.
    /// </summary>
    private static (Image[] Images, List<List<object>> Pages, float First, float Later) Preview(DirectionsPrintDocument document)
    {
        PreviewPrintController controller = new();
        float first = 0f, later = 0f;
        document.PrintController = controller;
        document.PrintPage += (_, e) =>
        {
            Font footer = (Font)typeof(DirectionsPrintDocument).GetField("_footerFont", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(document)!;
            first = e.MarginBounds.Height - footer.GetHeight(e.Graphics!) * 2f;
            later = first - (float)typeof(DirectionsPrintDocument).GetMethod("HeaderHeight", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(document, [e.Graphics])!;
        };
        document.Print();
        var pages = ((IEnumerable)typeof(DirectionsPrintDocument)
            .GetField("_pages", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(document)!)
            .Cast<IEnumerable>().Select(page => page.Cast<object>().ToList()).ToList();
        return (controller.GetPreviewPageInfo().Select(p => p.Image).ToArray(), pages, first, later);
    }

    private static object? Get(object item, string property) => item.GetType().GetProperty(property)?.GetValue(item);

    private static string Text(object item) => Get(item, "Fragments") is IEnumerable fragments
        ? string.Concat(fragments.Cast<object>().Select(f => Get(f, "Text")))
        : string.Empty;

    private static string Squeeze(string text) => string.Concat(text.Where(c => !char.IsWhiteSpace(c)));

    [Fact]
    public void LongMarkdownRoute_KeepsHeadingsWithTheirTextAndRepeatsTheTableHeader()
    {
        using var document = Document(Formatter.ToMarkdown(LongRoute()), asMarkdown: true);
        var (images, pages, first, later) = Preview(document);

        Assert.True(pages.Count > 3);
        Assert.Equal(pages.Count, images.Length);
        Assert.Equal(pages.Count, document.PageCount);
        foreach (var page in pages)
        {
            // Heading lines (and the rule under the title) are the items kept with the next.
            Assert.False((bool)Get(page[^1], "KeepWithNext")!, Text(page[^1]) + " ends a page");
            Assert.True(page.Sum(item => (float)Get(item, "Height")!) <= (page == pages[0] ? first : later));
        }
        // The leg table runs over more pages, each opening with the same header row and the next
        // rows; each of the 30 rows is placed whole within one page.
        var tables = pages.Select(page => page.Where(i => i.GetType().Name == "TableRowItem").ToList())
            .Where(rows => rows.Count > 0).ToList();
        Assert.True(tables.Count > 1);
        Assert.All(tables, rows => Assert.Same(tables[0][0], rows[0]));
        Assert.All(tables, rows => Assert.Same(rows[0], Get(rows[1], "Header")));
        Assert.Equal(30, tables.Sum(rows => rows.Count - 1));
    }

    [Fact]
    public void PlainTextRoute_PrintsEveryLineOnceOverAllPages()
    {
        string text = Formatter.ToText(LongRoute());
        using var document = Document(text, asMarkdown: false);
        var (images, pages, _, _) = Preview(document);

        Assert.True(pages.Count > 2);
        Assert.Equal(pages.Count, images.Length);
        Assert.Equal(Squeeze(text), Squeeze(string.Concat(pages.SelectMany(page => page).Select(Text))));
    }

    [Fact]
    public void ChosenPageRange_PrintsOnlyThosePagesAsNumberedInTheWholeDocument()
    {
        string markdown = Formatter.ToMarkdown(LongRoute());
        using var whole = Document(markdown, asMarkdown: true);
        Image[] all = Preview(whole).Images;
        using var range = Document(markdown, asMarkdown: true);
        range.PrinterSettings.PrintRange = PrintRange.SomePages;
        range.PrinterSettings.FromPage = 2;
        range.PrinterSettings.ToPage = 3;

        Image[] printed = Preview(range).Images;

        Assert.Equal(2, printed.Length);
        Assert.True(Pixels(all[1]).SequenceEqual(Pixels(printed[0])));
        Assert.True(Pixels(all[2]).SequenceEqual(Pixels(printed[1])));
    }

    private static byte[] Pixels(Image image)
    {
        Bitmap bitmap = (Bitmap)image;
        BitmapData data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            byte[] bytes = new byte[data.Stride * data.Height];
            Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
            return bytes;
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }
}
