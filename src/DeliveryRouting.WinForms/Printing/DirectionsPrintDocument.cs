/*
 * Turns directions text, either plain text or Markdown parsed by MarkdownParser, into printed
 * pages through the PrintDocument event cycle. On the first OnPrintPage call after OnBeginPrint,
 * the whole content is laid out once into a flat list of LayoutItem objects of known height,
 * measured with the printer's Graphics. Paginate then groups those items into pages, which are
 * cached in _pages. Each later OnPrintPage call draws one cached page, and _pageIndex and
 * _lastPageIndex limit output to the chosen print range. Wrapping, table column fitting and
 * drawing all go through Measure and one typographic StringFormat, so measured widths and drawn
 * positions agree.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using DeliveryRouting.Core.Models;
using DeliveryRouting.Core.Services;

namespace DeliveryRouting.WinForms.Printing;

/// <summary>
/// Prints exported directions through the Windows print spooler: repeated headers and page
/// numbers on every page, real page breaks, whole blocks kept together, and wrapped, aligned
/// tables whose rows never split across pages.
/// </summary>
public sealed class DirectionsPrintDocument : PrintDocument
{
    /// <summary>
    /// Every measurement and every DrawString here uses this format, so a fragment lands exactly at
    /// the x that measuring the fragments before it produced.
    /// </summary>
    private static readonly StringFormat MeasureFormat = CreateMeasureFormat();

    /// <summary>
    /// Typographic format that counts trailing spaces and never wraps, so each measured
    /// fragment width matches where the next fragment is drawn.
    /// </summary>
    private static StringFormat CreateMeasureFormat()
    {
        // Cloned so the flags below are set on a private copy.
        StringFormat format = (StringFormat)StringFormat.GenericTypographic.Clone();
        // Space tokens are measured on their own during wrapping, and counting trailing spaces
        // gives them a real width instead of none.
        format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces
            | StringFormatFlags.NoWrap;
        return format;
    }

    private readonly string _content;
    private readonly bool _asMarkdown;
    private readonly string _title;
    private readonly string? _headerDetail;
    private readonly Font _bodyFont = new("Segoe UI", 10f);
    private readonly Font _monoFont = new("Consolas", 9.5f);
    private readonly Font _footerFont = new("Segoe UI", 8f);
    private readonly Font _headerFont = new("Segoe UI", 8.5f, FontStyle.Bold);
    private readonly Font _headerDetailFont = new("Segoe UI", 8.5f);
    /// <summary>
    /// Indexed by heading level 1 to 3; deeper levels reuse the last, smallest font.
    /// </summary>
    private readonly Font[] _headingFonts =
    [
        new("Segoe UI", 16f, FontStyle.Bold),
        new("Segoe UI", 13f, FontStyle.Bold),
        new("Segoe UI", 11f, FontStyle.Bold)
    ];
    /// <summary>
    /// Styled variants created on demand, one per base font and style pair; they are owned here and
    /// released in Dispose.
    /// </summary>
    private readonly Dictionary<(Font Base, MarkdownStyle Style), Font> _styledFonts = [];
    /// <summary>
    /// Null means layout is still pending; OnBeginPrint resets it so each print job lays out
    /// afresh.
    /// </summary>
    private List<List<LayoutItem>>? _pages;
    /// <summary>
    /// Index of the next page to draw.
    /// </summary>
    private int _pageIndex;
    /// <summary>
    /// Index of the last page in the selected range; drawing stops after it.
    /// </summary>
    private int _lastPageIndex;
    /// <summary>
    /// Matches a list number such as "12." together with its surrounding spaces, so the match
    /// length is where the item's text begins.
    /// </summary>
    private static readonly Regex NumberedPrefix = new(@"^\s*\d+\.\s+", RegexOptions.Compiled);

    public DirectionsPrintDocument(
        string content,
        bool asMarkdown,
        string title,
        string? headerDetail = null)
    {
        ArgumentNullException.ThrowIfNull(content);
        _content = content;
        _asMarkdown = asMarkdown;
        _title = title;
        _headerDetail = headerDetail;
        // DocumentName is the name the print spooler shows for the job.
        DocumentName = title;
    }

    /// <summary>
    /// Stays 0 until the first page has been printed, because layout only happens then.
    /// </summary>
    public int PageCount => _pages?.Count ?? 0;

    protected override void OnBeginPrint(PrintEventArgs e)
    {
        base.OnBeginPrint(e);
        // Clearing the cache makes the next job measure against its own printer and paper size,
        // and recompute its page range.
        _pages = null;
    }

    protected override void OnPrintPage(PrintPageEventArgs e)
    {
        base.OnPrintPage(e);
        Graphics graphics = e.Graphics
            ?? throw new InvalidOperationException("The printer did not supply a drawing surface.");
        RectangleF bounds = e.MarginBounds;
        // The footer keeps two footer lines: one for its rule and spacing, one for its text.
        float footerHeight = _footerFont.GetHeight(graphics) * 2f;
        float headerHeight = HeaderHeight(graphics);

        // Layout needs a printer Graphics, so it runs on the first page request and the result
        // serves every later page.
        if (_pages is null)
        {
            float contentWidth = bounds.Width;
            List<LayoutItem> items = _asMarkdown
                ? LayoutMarkdown(graphics, contentWidth)
                : LayoutPlainText(graphics, contentWidth);
            // Page one has no header, so only later pages give up header height. Example: margin
            // height 900, footer 26, header 30 gives 874 on page one and 844 after.
            float firstHeight = bounds.Height - footerHeight;
            _pages = Paginate(items, firstHeight, firstHeight - headerHeight);
            SelectPageRange(e.PageSettings.PrinterSettings);
        }

        // Nothing is left to draw, so the job ends.
        if (_pageIndex >= _pages.Count)
        {
            e.HasMorePages = false;
            return;
        }

        float top = bounds.Top;
        // The test is on the page index, not on how many pages were printed, so a range that
        // starts at page 3 still gets a header on its first sheet.
        if (_pageIndex > 0)
        {
            DrawHeader(graphics, bounds);
            top += headerHeight;
        }
        foreach (LayoutItem item in _pages[_pageIndex])
        {
            item.Draw(graphics, bounds.Left, top);
            top += item.Height;
        }
        DrawFooter(graphics, bounds);

        _pageIndex++;
        // Printing stops after the last page of the range, even when more laid-out pages exist.
        e.HasMorePages = _pageIndex <= _lastPageIndex && _pageIndex < _pages.Count;
    }

    /// <summary>
    /// Restricts rendering to the chosen range without recomputing page boundaries.
    /// </summary>
    private void SelectPageRange(PrinterSettings settings)
    {
        int total = _pages?.Count ?? 0;
        _pageIndex = 0;
        _lastPageIndex = total - 1;
        if (settings.PrintRange == PrintRange.SomePages)
        {
            // Values are clamped into the real page count. Example: 5 pages with From 7 and To 9
            // gives index 4 to 4, so only the last page prints.
            _pageIndex = Math.Clamp(settings.FromPage - 1, 0, Math.Max(0, total - 1));
            _lastPageIndex = Math.Clamp(settings.ToPage - 1, _pageIndex, Math.Max(0, total - 1));
        }
    }

    /// <summary>
    /// 2.2 header lines: one for the text, the rule at 1.3 lines, and the rest as a gap above the
    /// content.
    /// </summary>
    private float HeaderHeight(Graphics graphics) => _headerFont.GetHeight(graphics) * 2.2f;

    private void DrawHeader(Graphics graphics, RectangleF bounds)
    {
        float lineHeight = _headerFont.GetHeight(graphics);
        float rule = bounds.Top + lineHeight * 1.3f;
        string detail = _headerDetail ?? string.Empty;
        float detailWidth = Measure(graphics, detail, _headerDetailFont);
        // The "MMM" width is a gap between the title and the detail; the title is shortened to
        // what is left.
        float available = Math.Max(0f, bounds.Width - detailWidth - Measure(graphics, "MMM", _headerFont));
        graphics.DrawString(Shorten(graphics, _title, _headerFont, available), _headerFont,
            Brushes.Black, bounds.Left, bounds.Top, MeasureFormat);
        if (detail.Length > 0)
        {
            graphics.DrawString(detail, _headerDetailFont, Brushes.DimGray,
                bounds.Right - detailWidth, bounds.Top, MeasureFormat);
        }
        using Pen pen = new(Color.Gray);
        // The rule is drawn across the full margin width below the header text.
        graphics.DrawLine(pen, bounds.Left, rule, bounds.Right, rule);
    }

    private void DrawFooter(Graphics graphics, RectangleF bounds)
    {
        int total = _pages?.Count ?? 1;
        string number = $"Page {_pageIndex + 1} of {total}";
        float textTop = bounds.Bottom - _footerFont.GetHeight(graphics);
        SizeF numberSize = graphics.MeasureString(number, _footerFont, PointF.Empty, MeasureFormat);
        using Pen pen = new(Color.Silver);
        // The rule sits a third of a footer line above the footer text.
        graphics.DrawLine(pen, bounds.Left, textTop - _footerFont.GetHeight(graphics) / 3f,
            bounds.Right, textTop - _footerFont.GetHeight(graphics) / 3f);
        // The title is shortened to leave room for the page number plus a 20-unit gap.
        graphics.DrawString(Shorten(graphics, _title, _footerFont, bounds.Width - numberSize.Width - 20f),
            _footerFont, Brushes.DimGray, bounds.Left, textTop, MeasureFormat);
        graphics.DrawString(number, _footerFont, Brushes.DimGray,
            bounds.Right - numberSize.Width, textTop, MeasureFormat);
    }

    private List<LayoutItem> LayoutPlainText(Graphics graphics, float width)
    {
        List<LayoutItem> items = [];
        // Line endings are normalized first, so text with CRLF and text with LF split into the
        // same lines.
        string[] lines = _content.Replace("\r\n", "\n").Split('\n');
        int last = lines.Length;
        // Trailing blank lines are dropped, so a final newline adds no empty space and no extra
        // page.
        while (last > 0 && lines[last - 1].Length == 0)
        {
            last--;
        }
        for (int i = 0; i < last; i++)
        {
            string line = lines[i];
            if (line.Length == 0)
            {
                // A blank line becomes a spacer one mono line high, so paragraph spacing survives
                // printing.
                items.Add(new SpacerItem(_monoFont.GetHeight(graphics)));
                continue;
            }
            // Counts all leading whitespace, tabs included, but the count is later measured as
            // spaces.
            int indent = line.Length - line.TrimStart().Length;
            Match number = NumberedPrefix.Match(line);
            if (number.Success)
            {
                // For a numbered line, wrapped lines align under the text after the number.
                // Example: "12.  Turn left" matches "12.  " (length 5), so continuation lines
                // start five spaces in.
                indent = number.Length;
            }
            float continuation = Measure(graphics, new string(' ', indent), _monoFont);
            // The first-line indent is 0 because the line's own leading spaces are kept as a
            // fragment; only continuation lines use the measured indent.
            items.AddRange(WrapToItems(graphics, [new MarkdownRun(line, MarkdownStyle.None)],
                _monoFont, Brushes.Black, width, 0f, continuation));
        }
        return items;
    }

    private List<LayoutItem> LayoutMarkdown(Graphics graphics, float width)
    {
        List<LayoutItem> items = [];
        // Half a body line separates blocks.
        float lineGap = _bodyFont.GetHeight(graphics) * 0.5f;
        MarkdownBlock? previous = null;
        foreach (MarkdownBlock block in MarkdownParser.Parse(_content))
        {
            // Consecutive list items get no gap between them, so a list prints compactly.
            bool compactList = previous is MarkdownListItem && block is MarkdownListItem;
            if (previous is not null && !compactList)
            {
                // Level 1 and 2 headings get a double gap above them.
                items.Add(new SpacerItem(block is MarkdownHeading heading && heading.Level <= 2
                    ? lineGap * 2f : lineGap));
            }
            switch (block)
            {
                case MarkdownHeading heading:
                    items.AddRange(LayoutHeading(graphics, heading, width));
                    break;
                case MarkdownParagraph paragraph:
                    items.AddRange(LayoutParagraph(graphics, paragraph, width));
                    break;
                case MarkdownListItem listItem:
                    items.AddRange(LayoutListItem(graphics, listItem, width));
                    break;
                case MarkdownTable table:
                    items.AddRange(LayoutTable(graphics, table, width));
                    break;
            }
            previous = block;
        }
        return items;
    }

    private IEnumerable<LayoutItem> LayoutHeading(Graphics graphics, MarkdownHeading heading, float width)
    {
        Font font = _headingFonts[Math.Min(heading.Level, _headingFonts.Length) - 1];
        List<LayoutItem> items = WrapToItems(graphics, heading.Text, font, Brushes.Black, width, 0f, 0f);
        foreach (LayoutItem item in items)
        {
            // Every heading line stays with what follows, so a heading never ends a page on its
            // own.
            item.KeepWithNext = true;
        }
        if (heading.Level == 1 && items.Count > 0)
        {
            // A level 1 heading gets a rule 0.35 of its font height below it; the rule is also
            // kept with the next item.
            items.Add(new RuleItem(width, font.GetHeight(graphics) * 0.35f) { KeepWithNext = true });
        }
        return items;
    }

    private IEnumerable<LayoutItem> LayoutParagraph(
        Graphics graphics, MarkdownParagraph paragraph, float width)
    {
        // A quote is indented on every line by the width of "MM".
        float quoteIndent = paragraph.IsQuote ? Measure(graphics, "MM", _bodyFont) : 0f;
        Brush brush = paragraph.IsQuote ? Brushes.DimGray : Brushes.Black;
        List<LayoutItem> items = [];
        // Each source line is wrapped on its own, so hard line breaks in the paragraph remain.
        foreach (var line in paragraph.Lines)
        {
            items.AddRange(WrapToItems(graphics, line, _bodyFont, brush, width,
                quoteIndent, quoteIndent));
        }
        if (paragraph.IsQuote)
        {
            foreach (LayoutItem item in items)
            {
                // The bar is 0.3 of the indent wide and is drawn inside the indent.
                item.QuoteBar = quoteIndent * 0.3f;
            }
        }
        return items;
    }

    private IEnumerable<LayoutItem> LayoutListItem(Graphics graphics, MarkdownListItem listItem, float width)
    {
        // A fixed marker column wide enough for "999. " means every item's text starts at the same
        // x, whatever its number.
        float markerWidth = Measure(graphics, "999. ", _bodyFont);
        List<LayoutItem> items = WrapToItems(graphics, listItem.Text, _bodyFont, Brushes.Black,
            width, markerWidth, markerWidth);
        // Guard that makes sure the marker always has a first line to sit on.
        if (items.Count == 0)
        {
            items = [new TextLineItem([], _bodyFont.GetHeight(graphics), Brushes.Black)];
        }
        TextLineItem first = (TextLineItem)items[0];
        float numberWidth = Measure(graphics, listItem.Marker, _bodyFont);
        // The marker is right-aligned to end one space before the text. Example: markerWidth 30,
        // "7." width 12 and a space width 3 put the marker at x 15.
        first.Fragments.Insert(0, new Fragment(listItem.Marker, _bodyFont,
            markerWidth - numberWidth - Measure(graphics, " ", _bodyFont)));
        return items;
    }

    /// <summary>
    /// Lays a table out as <see cref="TableRowItem"/>s whose cells are already wrapped text:
    /// columns share the page width, long cells grow the row in height instead of overrunning
    /// their column, and the header row repeats on every page the table spans.
    /// </summary>
    private IEnumerable<LayoutItem> LayoutTable(Graphics graphics, MarkdownTable table, float width)
    {
        // The column count comes from the header, and every row is indexed with that same count.
        int columns = table.Header.Count;
        // Each cell side gets padding equal to the width of "n".
        float cellPadding = Measure(graphics, "n", _bodyFont);
        Font boldBody = StyledFont(_bodyFont, MarkdownStyle.Bold);
        float[] natural = new float[columns];
        float[] floors = new float[columns];
        for (int c = 0; c < columns; c++)
        {
            // Natural width is a cell's whole text on one line; the floor is its longest single
            // word. Both are maxima over the header and all rows.
            natural[c] = MeasureRuns(graphics, table.Header[c], boldBody);
            floors[c] = LongestWord(graphics, table.Header[c], boldBody);
            foreach (var row in table.Rows)
            {
                natural[c] = Math.Max(natural[c], MeasureRuns(graphics, row[c], _bodyFont));
                floors[c] = Math.Max(floors[c], LongestWord(graphics, row[c], _bodyFont));
            }
            // Spare the GDI+ side-bearing error at the single-word floor, and keep even the
            // floor within an even share of the page so a single long word (a URL) wraps
            // inside a column rather than starving its neighbours.
            natural[c] += cellPadding * 2f;
            floors[c] = Math.Min(floors[c] + cellPadding * 2f, width / columns);
        }
        float[] widths = FitColumns(natural, floors, width);
        // The header row gets no header reference, so it never repeats itself.
        TableRowItem header = BuildRow(graphics, table.Header, table.Alignments, widths, boldBody,
            cellPadding, isHeader: true, null);
        List<LayoutItem> items = [header];
        foreach (var cells in table.Rows)
        {
            // Each data row points at the header, so Paginate can repeat it on the pages that
            // follow.
            items.Add(BuildRow(graphics, cells, table.Alignments, widths, _bodyFont, cellPadding,
                isHeader: false, header));
        }
        // Keep the column-label row with the first data row; later pages of the table
        // repeat it through each row's header reference.
        header.KeepWithNext = table.Rows.Count > 0;
        return items;
    }

    /// <summary>
    /// Shares the page width using natural column needs and single-word floors (capped at
    /// an even share) for anything left over — a long unbreakable token like a URL wraps
    /// instead of overrunning the page. Natural widths are kept when everything fits.
    /// </summary>
    private static float[] FitColumns(float[] natural, float[] minimum, float available)
    {
        // When every column fits at natural width, they are returned unchanged and the table may
        // be narrower than the page.
        if (natural.Sum() <= available)
        {
            return natural;
        }
        // Otherwise every column starts at its floor and shares the leftover width in proportion
        // to how far it falls short of natural.
        float[] widths = (float[])minimum.Clone();
        float remaining = available - minimum.Sum();
        float demand = natural.Zip(minimum, (n, m) => Math.Max(0f, n - m)).Sum();
        if (remaining <= 0f || demand <= 0f)
        {
            // Floors are scaled to fill exactly the available width; Max(1, ...) keeps the divisor
            // nonzero when every floor is 0.
            return minimum.Select(m => m * available / Math.Max(1f, minimum.Sum())).ToArray();
        }
        for (int i = 0; i < widths.Length; i++)
        {
            // Example: available 600, natural [400, 300], floors [100, 150]. Remaining is 350 and
            // demand is 450, so widths are 333.3 and 266.7, summing to 600.
            widths[i] += remaining * Math.Max(0f, natural[i] - minimum[i]) / demand;
        }
        return widths;
    }

    private TableRowItem BuildRow(Graphics graphics, IReadOnlyList<IReadOnlyList<MarkdownRun>> cells,
        IReadOnlyList<MarkdownAlignment> alignments, float[] widths, Font font, float padding,
        bool isHeader, TableRowItem? header)
    {
        var wrapped = new List<List<TextLineItem>>();
        // A row is at least one line high, even when all its cells are empty.
        float height = font.GetHeight(graphics);
        for (int c = 0; c < widths.Length; c++)
        {
            // Cells wrap to the column width less padding on both sides. The cast holds because
            // WrapToItems only produces TextLineItem lines.
            var lines = WrapToItems(graphics, cells[c], font, Brushes.Black,
                widths[c] - padding * 2f, 0f, 0f).Cast<TextLineItem>().ToList();
            wrapped.Add(lines);
            // The row height is the tallest cell's stack of lines.
            height = Math.Max(height, lines.Sum(l => l.Height));
        }
        // Vertical padding is 0.6 of the horizontal padding, added above and below the lines.
        float verticalPadding = padding * 0.6f;
        return new TableRowItem(wrapped, widths, alignments, padding, verticalPadding,
            height + verticalPadding * 2f, isHeader, header);
    }

    /// <summary>
    /// Greedy word wrap honoring real spaces rather than tabs. <paramref name="firstIndent"/>
    /// is the x offset of the first line; later lines start at <paramref name="hangingIndent"/>.
    /// </summary>
    private List<LayoutItem> WrapToItems(
        Graphics graphics,
        IReadOnlyList<MarkdownRun> runs,
        Font baseFont,
        Brush brush,
        float width,
        float firstIndent,
        float hangingIndent)
    {
        var lines = new List<LayoutItem>();
        // Every line takes the base font's height; styled runs keep the same size, so they fit it.
        float lineHeight = baseFont.GetHeight(graphics);
        var line = new TextLineItem([], lineHeight, brush);
        float x = firstIndent;
        bool lineHasWord = false;

        // Closes the current line and starts the next one at the hanging indent.
        void NewLine()
        {
            lines.Add(line);
            line = new TextLineItem([], lineHeight, brush);
            x = hangingIndent;
            lineHasWord = false;
        }

        foreach (MarkdownRun run in runs)
        {
            Font font = StyledFont(baseFont, run.Style);
            foreach (string token in Tokenize(run.Text))
            {
                // Tokenize makes each token either all spaces or free of spaces, so the first
                // character settles which kind it is.
                bool space = token[0] == ' ';
                // Only continuation lines drop leading spaces; the first line keeps them, and
                // plain-text indentation depends on that.
                if (space && !lineHasWord && lines.Count > 0)
                {
                    continue; // start every new line with the word, never a leading space
                }
                float measured = Measure(graphics, token, font);
                // Spaces never force a wrap; a word that overruns a line already holding a word
                // moves to a new line.
                if (!space && lineHasWord && x + measured > width)
                {
                    NewLine();
                }
                // A word still too long for the room left is split into pieces that fit.
                if (!space && measured > width - x)
                {
                    foreach (string part in BreakWord(graphics, token, font, width - x, width - hangingIndent))
                    {
                        // Every piece after the first starts a new line, which makes lineHasWord
                        // true here.
                        if (lineHasWord)
                        {
                            NewLine();
                        }
                        line.Fragments.Add(new Fragment(part, font, x));
                        x += Measure(graphics, part, font);
                        lineHasWord = true;
                    }
                    continue;
                }
                line.Fragments.Add(new Fragment(token, font, x));
                x += measured;
                // Trailing spaces stay as fragments but leave lineHasWord unchanged, so spaces
                // alone never count as content.
                lineHasWord |= !space;
            }
        }
        // The final line is always added, so the result is never empty; empty runs give one blank
        // line.
        lines.Add(line);
        return lines;
    }

    /// <summary>Alternating space and non-space groups, preserving every space.</summary>
    private static IEnumerable<string> Tokenize(string text)
    {
        // Splits at each switch between space and non-space. Example: "a  bc d" yields "a", "  ",
        // "bc", " ", "d"; empty text yields nothing.
        int start = 0;
        for (int i = 1; i <= text.Length; i++)
        {
            if (i == text.Length || (text[i] == ' ') != (text[i - 1] == ' '))
            {
                yield return text[start..i];
                start = i;
            }
        }
    }

    private static IEnumerable<string> BreakWord(
        Graphics graphics,
        string word,
        Font font,
        float firstWidth,
        float fullWidth)
    {
        int start = 0;
        // The first piece may be as wide as the larger of the room left and a quarter of the full
        // width. Example: fullWidth 400 and firstWidth 60 give 100.
        float limit = Math.Max(firstWidth, fullWidth / 4f);
        while (start < word.Length)
        {
            // Each piece holds at least one character, so the loop advances even when one
            // character exceeds the limit.
            int length = 1;
            while (start + length < word.Length
                && Measure(graphics, word.Substring(start, length + 1), font) <= limit)
            {
                length++;
            }
            yield return word.Substring(start, length);
            start += length;
            // Later pieces each start a fresh line, so they may use the full width.
            limit = fullWidth;
        }
    }

    private static string Shorten(Graphics graphics, string text, Font font, float width)
    {
        if (Measure(graphics, text, font) <= width)
        {
            return text;
        }
        string value = text;
        // Characters are dropped from the end until the text plus an ellipsis fits. At least one
        // character is kept, even if the result is still too wide.
        while (value.Length > 1 && Measure(graphics, value + "…", font) > width)
        {
            value = value[..^1];
        }
        return value + "…";
    }

    private Font StyledFont(Font baseFont, MarkdownStyle style)
    {
        if (style == MarkdownStyle.None)
        {
            return baseFont;
        }
        // The cache key pairs the base font with the style, so the same style on different base
        // fonts gets separate fonts.
        if (_styledFonts.TryGetValue((baseFont, style), out Font? cached))
        {
            return cached;
        }
        // Bold and italic are added on top of the base font's own style, so bold text in a bold
        // base stays bold.
        FontStyle fontStyle = baseFont.Style;
        if (style.HasFlag(MarkdownStyle.Bold))
        {
            fontStyle |= FontStyle.Bold;
        }
        if (style.HasFlag(MarkdownStyle.Italic))
        {
            fontStyle |= FontStyle.Italic;
        }
        // Same family and size as the base, differing only in style.
        Font font = new(baseFont, fontStyle);
        _styledFonts[(baseFont, style)] = font;
        return font;
    }

    private float MeasureRuns(Graphics graphics, IReadOnlyList<MarkdownRun> runs, Font baseFont)
        => runs.Sum(r => Measure(graphics, r.Text, StyledFont(baseFont, r.Style)));

    private float LongestWord(Graphics graphics, IReadOnlyList<MarkdownRun> runs, Font baseFont)
    {
        float longest = 0f;
        foreach (MarkdownRun run in runs)
        {
            // Words are split on spaces only, matching how Tokenize breaks lines.
            foreach (string word in run.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                longest = Math.Max(longest, Measure(graphics, word, StyledFont(baseFont, run.Style)));
            }
        }
        return longest;
    }

    private static float Measure(Graphics graphics, string text, Font font)
        => text.Length == 0 ? 0f
            : graphics.MeasureString(text, font, PointF.Empty, MeasureFormat).Width;

    /// <summary>
    /// Splits the laid-out items into pages: a page never starts with blank space, items
    /// marked to stay with the next are moved along with it, and a table row that opens a
    /// page is preceded by its header row.
    /// </summary>
    private static List<List<LayoutItem>> Paginate(
        List<LayoutItem> items, float firstPageHeight, float otherPageHeight)
    {
        var pages = new List<List<LayoutItem>>();
        var page = new List<LayoutItem>();
        float used = 0f;
        float capacity = firstPageHeight;
        for (int i = 0; i < items.Count; i++)
        {
            LayoutItem item = items[i];
            // A page never begins with a spacer.
            if (page.Count == 0 && item is SpacerItem)
            {
                continue;
            }
            // The item's own height plus every item chained to it by KeepWithNext.
            float kept = item.Height + KeptHeight(items, i);
            bool fits = used + item.Height <= capacity;
            // A chain taller than a whole page cannot be kept together, so only the item itself
            // must fit.
            bool keptFits = used + kept <= capacity || kept > capacity;
            // A break needs a non-empty page, so an item taller than a page still gets placed
            // alone on a fresh page.
            if (page.Count > 0 && (!fits || !keptFits))
            {
                pages.Add(page);
                page = [];
                used = 0f;
                capacity = otherPageHeight;
                // A spacer that would open the new page is dropped.
                if (item is SpacerItem)
                {
                    continue;
                }
            }
            // A data row that opens a page is preceded by its table's header row, whose height
            // counts toward used.
            if (page.Count == 0 && item is TableRowItem { Header: { } header })
            {
                page.Add(header);
                used += header.Height;
            }
            page.Add(item);
            used += item.Height;
        }
        // There is always at least one page, even with no items, so a lone footer still prints.
        if (page.Count > 0 || pages.Count == 0)
        {
            pages.Add(page);
        }
        return pages;
    }

    /// <summary>Height of the items that must follow the item at <paramref name="index"/> onto its page.</summary>
    private static float KeptHeight(List<LayoutItem> items, int index)
    {
        float height = 0f;
        // Walks forward while the current item keeps with the next, or is a spacer reached through
        // that chain. Example: heading (keep), rule (keep), spacer, paragraph line adds the rule,
        // spacer and line heights.
        for (int i = index;
            i < items.Count - 1 && (items[i].KeepWithNext || (i > index && items[i] is SpacerItem));
            i++)
        {
            height += items[i + 1].Height;
        }
        return height;
    }

    /// <summary>
    /// All fonts, cached styled ones included, are owned by this document and disposed with it.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _bodyFont.Dispose();
            _monoFont.Dispose();
            _footerFont.Dispose();
            _headerFont.Dispose();
            _headerDetailFont.Dispose();
            foreach (Font font in _headingFonts)
            {
                font.Dispose();
            }
            foreach (Font font in _styledFonts.Values)
            {
                font.Dispose();
            }
            _styledFonts.Clear();
        }
        base.Dispose(disposing);
    }

    /// <summary>One drawable unit on a page; every item knows its height so pages stay exact.</summary>
    private abstract class LayoutItem
    {
        /// <summary>
        /// A fixed height lets Paginate fill pages without drawing anything.
        /// </summary>
        public abstract float Height { get; }
        public bool KeepWithNext { get; set; }
        /// <summary>
        /// Pen width of the quote bar; 0 draws no bar.
        /// </summary>
        public float QuoteBar { get; set; }
        public abstract void Draw(Graphics graphics, float left, float top);
    }

    private sealed class SpacerItem(float height) : LayoutItem
    {
        public override float Height => height;
        public override void Draw(Graphics graphics, float left, float top)
        {
        }
    }

    private sealed class RuleItem(float width, float height) : LayoutItem
    {
        public override float Height => height;
        public override void Draw(Graphics graphics, float left, float top)
        {
            using Pen pen = new(Color.Gray, 1.5f);
            // The rule is drawn a third of the way down its height, 1.5 units thick.
            graphics.DrawLine(pen, left, top + Height / 3f, left + width, top + Height / 3f);
        }
    }

    private sealed class TextLineItem(List<Fragment> fragments, float height, Brush brush) : LayoutItem
    {
        /// <summary>
        /// Fragment X values are offsets from the line's left edge, set during wrapping.
        /// </summary>
        public List<Fragment> Fragments { get; } = fragments;
        public override float Height => height;

        /// <summary>Ink width of the line's text alone, excluding table cell padding.</summary>
        public float ContentWidth(Graphics graphics)
        {
            if (Fragments.Count == 0)
            {
                return 0f;
            }
            Fragment last = Fragments[^1];
            // Measured from the first fragment's x to the end of the last fragment without
            // trailing spaces. Example: fragments at x 0 and 40, last one "road " trimmed to width
            // 30, gives 70.
            return last.X + Measure(graphics, last.Text.TrimEnd(), last.Font) - Fragments[0].X;
        }

        public override void Draw(Graphics graphics, float left, float top)
        {
            if (QuoteBar > 0f)
            {
                using Pen pen = new(Color.LightGray, QuoteBar);
                // Offset by half its width, so the bar's left edge lines up with the item's left
                // edge.
                graphics.DrawLine(pen, left + QuoteBar / 2f, top,
                    left + QuoteBar / 2f, top + Height);
            }
            foreach (Fragment fragment in Fragments)
            {
                // Rest every fragment's baseline on the line's bottom less its own descent,
                // so mixed fonts share a baseline, and draw it at its measured x position.
                float ascent = Ascent(graphics, fragment.Font);
                float descent = Descent(graphics, fragment.Font);
                float y = top + Height - descent;
                graphics.DrawString(fragment.Text, fragment.Font, brush,
                    left + fragment.X, y - ascent, MeasureFormat);
            }
        }

        private static float Ascent(Graphics graphics, Font font)
        {
            FontFamily family = font.FontFamily;
            // The share of the line height above the baseline, from the family's cell ascent over
            // its line spacing.
            return font.GetHeight(graphics) * family.GetCellAscent(font.Style)
                / family.GetLineSpacing(font.Style);
        }

        private static float Descent(Graphics graphics, Font font)
        {
            FontFamily family = font.FontFamily;
            float spacing = family.GetLineSpacing(font.Style);
            // Everything in the line spacing below the ascent, so any extra leading counts as
            // descent too.
            return font.GetHeight(graphics) * (spacing - family.GetCellAscent(font.Style))
                / spacing;
        }
    }

    /// <summary>
    /// Text drawn in one font at an x offset within its line.
    /// </summary>
    private sealed record Fragment(string Text, Font Font, float X);

    private sealed class TableRowItem(
        List<List<TextLineItem>> cells,
        float[] widths,
        IReadOnlyList<MarkdownAlignment> alignments,
        float padding,
        float verticalPadding,
        float height,
        bool isHeader,
        TableRowItem? header) : LayoutItem
    {
        public override float Height => height;
        /// <summary>
        /// The header row to repeat when this row opens a page; null for a header row itself.
        /// </summary>
        public TableRowItem? Header => header;

        public override void Draw(Graphics graphics, float left, float top)
        {
            float x = left;
            // The table's total width, used for the header fill.
            float width = widths.Sum();
            if (isHeader)
            {
                using SolidBrush fill = new(Color.FromArgb(235, 235, 235));
                // Only the header row gets a light gray fill.
                graphics.FillRectangle(fill, left, top, width, Height);
            }
            using Pen pen = new(Color.DarkGray);
            for (int c = 0; c < widths.Length; c++)
            {
                float y = top + verticalPadding;
                // The width left for text inside the cell's horizontal padding.
                float cellInk = widths[c] - padding * 2f;
                foreach (TextLineItem line in cells[c])
                {
                    float inset = alignments[c] switch
                    {
                        MarkdownAlignment.Center => (cellInk - line.ContentWidth(graphics)) / 2f,
                        MarkdownAlignment.Right => cellInk - line.ContentWidth(graphics),
                        _ => 0f
                    };
                    // Negative insets are clamped to 0, so a line wider than its cell stays
                    // left-aligned.
                    line.Draw(graphics, x + padding + Math.Max(0f, inset), y);
                    y += line.Height;
                }
                // Each cell draws its own border, so neighbouring cells share an edge.
                graphics.DrawRectangle(pen, x, top, widths[c], Height);
                x += widths[c];
            }
        }
    }
}
