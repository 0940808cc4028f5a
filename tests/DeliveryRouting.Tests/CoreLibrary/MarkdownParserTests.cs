/*
 * Tests MarkdownParser on one input per method that mixes several block forms and several inline
 * forms.
 */
using DeliveryRouting.Core.Models;
using DeliveryRouting.Core.Services;

namespace DeliveryRouting.Tests.CoreLibrary;

public class MarkdownParserTests
{
    private static string Text(IEnumerable<MarkdownRun> runs) => MarkdownParser.ToPlainText(runs);

    [Fact]
    public void Parse_ReadsEachBlockKind()
    {
        // Trailing hashes are stripped from the heading. Two trailing spaces end a line, while
        // other line ends join with a space. A list marker inside a quote stays text, and #no
        // heading lacks the space a heading needs. Both CRLF and LF separate lines.
        var blocks = MarkdownParser.Parse(
            "## Stops ##\r\nfirst line  \r\nsecond\r\njoined\r\n> quoted\r\n> - not a list\r\n- bullet\r\n3. numbered\r\n#no heading\r\n\r\n" +
            "| Name | Km |\n|:--|--:|\n| a \\| b |\n\nafter | table");

        var heading = Assert.IsType<MarkdownHeading>(blocks[0]);
        Assert.Equal((2, "Stops"), (heading.Level, Text(heading.Text)));
        var paragraph = Assert.IsType<MarkdownParagraph>(blocks[1]);
        Assert.Equal(["first line", "second joined"], paragraph.Lines.Select(Text));
        var quote = Assert.IsType<MarkdownParagraph>(blocks[2]);
        Assert.True(quote.IsQuote);
        Assert.Equal("quoted - not a list", Text(Assert.Single(quote.Lines)));
        Assert.Equal(("•", "bullet"), (((MarkdownListItem)blocks[3]).Marker, Text(((MarkdownListItem)blocks[3]).Text)));
        Assert.Equal("3.", ((MarkdownListItem)blocks[4]).Marker);
        Assert.False(Assert.IsType<MarkdownParagraph>(blocks[5]).IsQuote);
        var table = Assert.IsType<MarkdownTable>(blocks[6]);
        Assert.Equal([MarkdownAlignment.Left, MarkdownAlignment.Right], table.Alignments);
        // The escaped pipe stays in the cell, and the missing second cell reads as empty. The
        // final line has no delimiter row, so it is a paragraph.
        Assert.Equal(["a | b", ""], Assert.Single(table.Rows).Select(Text));
        Assert.Equal("after | table", Text(Assert.IsType<MarkdownParagraph>(blocks[7]).Lines[0]));
    }

    [Fact]
    public void ParseInline_ReadsBoldItalicAndEscapes()
    {
        // Asterisks with spaces around them stay literal, backslash escapes drop the backslash,
        // and *** closes italic and bold together.
        var runs = MarkdownParser.ParseInline("a **b *c*** \\*d\\* 2 * 3");
        Assert.Equal(
            [new("a ", MarkdownStyle.None), new("b ", MarkdownStyle.Bold), new("c", MarkdownStyle.Bold | MarkdownStyle.Italic), new(" *d* 2 * 3", MarkdownStyle.None)],
            runs);
    }
}
