namespace DeliveryRouting.Core.Models;

/// <summary>Text alignment applied to Markdown directions output.</summary>
public enum MarkdownAlignment
{
    Left,
    Center,
    Right
}

/// <summary>Composable text decorations applied to Markdown directions output.</summary>
[Flags]
public enum MarkdownStyle
{
    /// <summary>
    /// Powers of two, so Bold | Italic combine; None means plain text.
    /// </summary>
    None = 0,
    Bold = 1,
    Italic = 2
}
