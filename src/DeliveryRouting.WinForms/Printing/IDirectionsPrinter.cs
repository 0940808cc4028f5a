using System.Drawing.Printing;
using System.Windows.Forms;
using Microsoft.Extensions.Options;

namespace DeliveryRouting.WinForms.Printing;

/// <summary>
/// Previews, prints, or saves delivery directions.
/// </summary>
public interface IDirectionsPrinter
{
    /// <summary>
    /// Prints the job.
    /// </summary>
    /// <param name="owner">WinForms owner used to center the dialog.</param>
    /// <param name="job">The address and directions to print.</param>
    PrintOutcome Print(IWin32Window owner, PrintJob job);

    /// <summary>
    /// Saves the job to a file.
    /// </summary>
    /// <param name="owner">WinForms owner used to center the dialog.</param>
    /// <param name="job">The address and directions to save.</param>
    PrintOutcome SaveAsPdf(IWin32Window owner, PrintJob job);

    /// <summary>
    /// Shows a preview of the job.
    /// </summary>
    /// <param name="owner">WinForms owner used to center the dialog.</param>
    /// <param name="job">The address and directions to preview.</param>
    void ShowPreview(IWin32Window owner, PrintJob job);

    /// <summary>
    /// Shows the page-setup dialog.
    /// </summary>
    /// <param name="owner">WinForms owner used to center the dialog.</param>
    void ShowPageSetup(IWin32Window owner);
}
