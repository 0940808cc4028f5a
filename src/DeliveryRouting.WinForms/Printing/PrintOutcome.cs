namespace DeliveryRouting.WinForms.Printing;

/// <summary>
/// What a print or save-as-PDF request did.
/// </summary>
/// <param name="Printed">True when the document reached the printer or was saved to a file.</param>
/// <param name="SavedFile">The absolute path of the saved PDF, or null for a printed copy.</param>
public sealed record PrintOutcome(bool Printed, string? SavedFile)
{
    /// <summary>
    /// The request was cancelled or the print job did not start.
    /// </summary>
    public static PrintOutcome NotPrinted { get; } = new(false, SavedFile: null);
}
