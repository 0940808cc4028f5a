using System.Text;
using System.Text.RegularExpressions;
using DeliveryRouting.Core.Models;

namespace DeliveryRouting.Core.Services;

/// <summary>
/// Parses a small Markdown subset: headings, quotes, pipe tables, bulleted or numbered
/// list items and inline bold/italic text. Unknown syntax is left as text.
/// </summary>
public static class MarkdownParser
{
    /// <summary>
    /// One to six '#' followed by whitespace, with trailing '#' marks after a space dropped, so
    /// "## Stops ##" gives level 2 "Stops" and "# C#" keeps "C#". "#Stops" without a space is not
    /// a heading.
    /// </summary>
    private static readonly Regex HeadingPattern = new(
        "^(#{1,6})\\s+(.*?)\\s*(?:(?<=\\s)#+)?\\s*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches alignment rows such as "|:---|--:|", where each cell is dashes with an optional
    /// colon at either end.
    /// </summary>
    private static readonly Regex TableSeparatorPattern = new(
        "^\\s*\\|?\\s*:?-+:?\\s*(\\|\\s*:?-+:?\\s*)*\\|?\\s*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Up to three leading spaces, then either a number of at most nine digits with '.' or one of -
    /// * +, then whitespace.
    /// </summary>
    private static readonly Regex ListItemPattern = new(
        "^\\s{0,3}(\\d{1,9}\\.|[-*+])\\s+(.*)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static IReadOnlyList<MarkdownBlock> Parse(string markdown)
    {
        ArgumentNullException.ThrowIfNull(markdown);
        // CRLF is replaced before lone CR, so a Windows line ending yields one break, not two.
        var normalized = markdown
            .Replace("\r\n", "\n")
            .Replace('\r', '\n');
        var lines = normalized.Split('\n');
        var blocks = new List<MarkdownBlock>();
        var paragraph = new List<StringBuilder>();
        var paragraphIsQuote = false;
        var breakPending = false;

        void FlushParagraph()
        {
            if (paragraph.Count > 0)
            {
                blocks.Add(new MarkdownParagraph(
                    paragraph.Select(text => ParseInline(text.ToString().Trim())).ToList(),
                    paragraphIsQuote));
            }
            paragraph.Clear();
            // A pending hard break never carries into the next block.
            breakPending = false;
        }

        void AddParagraphLine(string text, bool isQuote)
        {
            // Quote and prose lines form separate blocks; they are not a lazy
            // continuation of one another, so a boundary flushes the paragraph.
            if (paragraph.Count > 0 && paragraphIsQuote != isQuote) FlushParagraph();
            paragraphIsQuote = isQuote;

            // A line ending with two spaces is a hard break: the next line starts a
            // new line instead of being joined to this one with a space.
            var hardBreak = text.EndsWith("  ", StringComparison.Ordinal);
            var content = text.Trim();
            if (paragraph.Count == 0 || breakPending)
            {
                paragraph.Add(new StringBuilder(content));
            }
            else
            {
                paragraph[^1].Append(' ').Append(content);
            }
            breakPending = hardBreak;
        }

        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            if (string.IsNullOrWhiteSpace(line))
            {
                FlushParagraph();
                continue;
            }

            // Headings, tables, quotes and list items are tested in this order, so "> - item"
            // stays quoted text rather than becoming a list item.
            var heading = HeadingPattern.Match(line);
            if (heading.Success)
            {
                FlushParagraph();
                blocks.Add(new MarkdownHeading(
                    heading.Groups[1].Length,
                    ParseInline(heading.Groups[2].Value.Trim())));
                continue;
            }

            // A table needs a header row starting with '|' followed by a ---|---
            // separator, so a " | " inside a line of prose is not taken for a table.
            if (line.TrimStart().StartsWith('|') &&
                i + 1 < lines.Length && TableSeparatorPattern.IsMatch(lines[i + 1]))
            {
                FlushParagraph();
                // ParseTable returns the last row it consumed, and the loop's increment moves past
                // it.
                i = ParseTable(lines, i, blocks);
                continue;
            }

            var trimmed = line.TrimStart();
            if (trimmed.StartsWith('>'))
            {
                // One optional space after '>' is removed. A second '>' is kept as text, so quotes
                // do not nest.
                var quoted = trimmed.Length > 1 && trimmed[1] == ' ' ? trimmed[2..] : trimmed[1..];
                if (string.IsNullOrWhiteSpace(quoted))
                {
                    FlushParagraph();
                }
                else
                {
                    AddParagraphLine(quoted, isQuote: true);
                }
                continue;
            }

            var listItem = ListItemPattern.Match(line);
            if (listItem.Success)
            {
                FlushParagraph();
                var rawMarker = listItem.Groups[1].Value;
                // Bullet markers become "•", and numbered markers such as "3." are kept as
                // written.
                var marker = rawMarker is "-" or "*" or "+" ? "•" : rawMarker;
                blocks.Add(new MarkdownListItem(marker, ParseInline(listItem.Groups[2].Value.Trim())));
                continue;
            }

            AddParagraphLine(line, isQuote: false);
        }
        FlushParagraph();
        return blocks;
    }

    public static IReadOnlyList<MarkdownRun> ParseInline(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var runs = new List<MarkdownRun>();
        var current = new StringBuilder();
        var style = MarkdownStyle.None;

        void Flush()
        {
            if (current.Length == 0) return;
            if (runs.Count > 0 && runs[^1].Style == style)
            {
                // Adjacent text with the same style joins into one run, so "**a****b**" yields a
                // single bold "ab".
                runs[^1] = runs[^1] with { Text = runs[^1].Text + current };
            }
            else
            {
                runs.Add(new MarkdownRun(current.ToString(), style));
            }
            current.Clear();
        }

        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            // A backslash before a character accepted by IsEscapable emits that character
            // literally. Any other backslash stays as text.
            if (c == '\\' && i + 1 < text.Length && IsEscapable(text[i + 1]))
            {
                current.Append(text[++i]);
                continue;
            }

            // Underscores are intentionally not styling, so identifiers such as
            // event_desc stay as they are.
            if (c == '*')
            {
                var doubled = i + 1 < text.Length && text[i + 1] == '*';
                var delimiter = doubled ? "**" : "*";
                var kind = doubled ? MarkdownStyle.Bold : MarkdownStyle.Italic;
                // A closing delimiter is accepted whenever its style is on. An opening one needs a
                // later closer, so a lone '*' stays literal.
                if (style.HasFlag(kind) || HasCloser(text, i + delimiter.Length, delimiter))
                {
                    Flush();
                    // XOR toggles the flag, so bold and italic can be on together.
                    style ^= kind;
                    i += delimiter.Length - 1;
                    continue;
                }
            }
            current.Append(c);
        }
        Flush();
        return runs;
    }

    public static string ToPlainText(IEnumerable<MarkdownRun> runs)
    {
        ArgumentNullException.ThrowIfNull(runs);
        return string.Concat(runs.Select(r => r.Text));
    }

    /// <summary>
    /// Reads a pipe table whose alignment row follows the header. Missing cells are
    /// padded and extra cells ignored, so malformed rows do not fail the parse.
    /// </summary>
    private static int ParseTable(string[] lines, int start, List<MarkdownBlock> blocks)
    {
        var header = SplitRow(lines[start]);
        var alignments = SplitRow(lines[start + 1]).Select(ParseAlignment).ToList();
        // The header fixes the column count: short rows are padded with empty cells and long rows
        // are cut off.
        var columns = header.Count;
        var rows = new List<IReadOnlyList<IReadOnlyList<MarkdownRun>>>();
        var end = start + 2;
        // The table ends at the first line, blank or not, that does not start with '|'.
        while (end < lines.Length && lines[end].TrimStart().StartsWith('|'))
        {
            var cells = SplitRow(lines[end]);
            var row = new List<IReadOnlyList<MarkdownRun>>();
            for (var c = 0; c < columns; c++)
            {
                row.Add(ParseInline(c < cells.Count ? cells[c] : string.Empty));
            }
            rows.Add(row);
            end++;
        }
        while (alignments.Count < columns) alignments.Add(MarkdownAlignment.Left);
        blocks.Add(new MarkdownTable(
            header.Select(ParseInline).ToList(),
            alignments.Take(columns).ToList(),
            rows));
        return end - 1;
    }

    private static List<string> SplitRow(string line)
    {
        var trimmed = line.Trim();
        if (trimmed.StartsWith('|')) trimmed = trimmed[1..];
        // A trailing escaped pipe is cell text, not the row's closing border.
        if (trimmed.EndsWith('|') && !trimmed.EndsWith("\\|", StringComparison.Ordinal))
            trimmed = trimmed[..^1];

        var cells = new List<string>();
        var current = new StringBuilder();
        for (var i = 0; i < trimmed.Length; i++)
        {
            if (trimmed[i] == '\\' && i + 1 < trimmed.Length)
            {
                // The backslash is kept with its character so ParseInline unescapes it later. "a
                // \| b" stays one cell and renders as "a | b".
                current.Append(trimmed[i]).Append(trimmed[++i]);
            }
            else if (trimmed[i] == '|')
            {
                cells.Add(current.ToString().Trim());
                current.Clear();
            }
            else
            {
                current.Append(trimmed[i]);
            }
        }
        cells.Add(current.ToString().Trim());
        return cells;
    }

    private static MarkdownAlignment ParseAlignment(string separator)
    {
        var trimmed = separator.Trim();
        var left = trimmed.StartsWith(':');
        var right = trimmed.EndsWith(':');
        // ":---:" is center, "---:" is right, and anything else is left.
        return left && right ? MarkdownAlignment.Center :
               right ? MarkdownAlignment.Right : MarkdownAlignment.Left;
    }

    /// <summary>Finds a later closing delimiter in the text, skipping escaped characters.</summary>
    private static bool HasCloser(string text, int from, string delimiter)
    {
        for (var i = from; i < text.Length; i++)
        {
            // An escaped character cannot close a span.
            if (text[i] == '\\') { i++; continue; }
            if (string.CompareOrdinal(text, i, delimiter, 0, delimiter.Length) != 0) continue;
            // For a single '*', a star next to another star belongs to a '**' pair and does not
            // close italic.
            if (delimiter.Length == 1 && ((i + 1 < text.Length && text[i + 1] == '*') || (i > 0 && text[i - 1] == '*'))) continue;
            // A closer right at the start does not count, so "****" stays literal text.
            if (i > from) return true;
        }
        return false;
    }

    private static bool IsEscapable(char c) => c is '\\' or '*' or '_' or '`' or '[' or ']'
        or '(' or ')' or '{' or '}' or '<' or '>' or '!' or '#' or '+' or '-' or '.' or '~' or '|';
}
