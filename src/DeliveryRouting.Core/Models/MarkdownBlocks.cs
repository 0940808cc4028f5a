namespace DeliveryRouting.Core.Models;

/// <summary>A run of inline text with one style.</summary>
public sealed record MarkdownRun(string Text, MarkdownStyle Style);

/// <summary>A block of the small Markdown subset that MarkdownParser reads.</summary>
public abstract record MarkdownBlock;

/// <summary>A "#" to "######" heading.</summary>
public sealed record MarkdownHeading(int Level, IReadOnlyList<MarkdownRun> Text) : MarkdownBlock;

/// <summary>A paragraph, one run list per line; IsQuote for "&gt;" lines.</summary>
public sealed record MarkdownParagraph(IReadOnlyList<IReadOnlyList<MarkdownRun>> Lines, bool IsQuote) : MarkdownBlock;

/// <summary>A bullet or numbered list item with its marker ("•", "1.").</summary>
public sealed record MarkdownListItem(string Marker, IReadOnlyList<MarkdownRun> Text) : MarkdownBlock;

/// <summary>A pipe table: header cells, column alignments and rows of cells.</summary>
public sealed record MarkdownTable(
    IReadOnlyList<IReadOnlyList<MarkdownRun>> Header,
    IReadOnlyList<MarkdownAlignment> Alignments,
    IReadOnlyList<IReadOnlyList<IReadOnlyList<MarkdownRun>>> Rows) : MarkdownBlock;
