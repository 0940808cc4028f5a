namespace DeliveryRouting.WinForms.Printing;

/// <summary>
/// One document to print or to save as PDF.
/// </summary>
/// <param name="Content">The text of the document.</param>
/// <param name="AsMarkdown"><c>True</c> to render Markdown with its styling; <c>false</c> for plain text.</param>
/// <param name="Title">Names the job in the queue and the preview window.</param>
/// <param name="Summary">Distance and time for each leg with a URL; appended as a table for plain text and as a page of links for Markdown.</param>
/// <param name="FileNameStem">File name suggested by the save-as-PDF dialog, without the extension.</param>
public sealed record PrintJob(string Content, bool AsMarkdown, string Title, string Summary, string FileNameStem);
