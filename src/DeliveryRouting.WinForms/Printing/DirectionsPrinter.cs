using System.Drawing.Printing;
using Microsoft.Extensions.Logging;

namespace DeliveryRouting.WinForms.Printing;

/// <summary>
/// System-only <see cref="IDirectionsPrinter"/>: the standard print dialog, PDF export through
/// the Microsoft Print to PDF printer with a file-save prompt, page setup, and a preview window.
/// No printer driver is bundled.
/// </summary>
public sealed class DirectionsPrinter : IDirectionsPrinter
{
    /// <summary>
    /// The stock Windows PDF printer used for the save-as-PDF button.
    /// </summary>
    public const string MicrosoftPdfPrinter = "Microsoft Print to PDF";

    private readonly ILogger<DirectionsPrinter> _logger;
    /// <summary>
    /// Page settings are built over the same PrinterSettings instance that every document, dialog
    /// and call shares. Printer choice, range and file flags therefore carry over from one call to
    /// the next.
    /// </summary>
    private readonly PrinterSettings _printerSettings = new();
    private readonly PageSettings _pageSettings;
    private string? _lastPdfFolder;

    /// <summary>
    /// Creates the service reading the printer named by the Windows default.
    /// </summary>
    public DirectionsPrinter(ILogger<DirectionsPrinter> logger)
    {
        _logger = logger;
        _pageSettings = new PageSettings(_printerSettings);
    }

    /// <inheritdoc />
    public PrintOutcome Print(IWin32Window owner, PrintJob job)
    {
        ArgumentNullException.ThrowIfNull(job);

        if (!EnsurePrinterInstalled(owner))
        {
            return PrintOutcome.NotPrinted;
        }

        using var document = CreateDocument(job);
        using var dialog = new PrintDialog { Document = document, UseEXDialog = true, AllowSomePages = true, AllowSelection = false };

        // Reset before the dialog opens, so a range or print-to-file flag left by an earlier call
        // is not offered again. The operator can still pick a range in the dialog.
        _printerSettings.PrintToFile = false;
        _printerSettings.PrintRange = PrintRange.AllPages;
        _printerSettings.FromPage = 1;
        _printerSettings.ToPage = 1;

        if (dialog.ShowDialog(owner) != DialogResult.OK)
        {
            return PrintOutcome.NotPrinted;
        }

        // The print dialog edits the PrinterSettings the document carries, which is this same
        // object, so this reads the printer the operator just picked.
        if (!IsMicrosoftPdfPrinter(_printerSettings.PrinterName))
        {
            return new PrintOutcome(Run(owner, document.Print, job.Title), SavedFile: null);
        }

        // The PDF printer writes through the filename PrinterSettings carries. Without one the driver
        // shows its Save As, so the file is chosen before anything is handed over.
        return PrintToPdf(owner, document, job);
    }

    /// <inheritdoc />
    public PrintOutcome SaveAsPdf(IWin32Window owner, PrintJob job)
    {
        ArgumentNullException.ThrowIfNull(job);

        if (!PrinterSettings.InstalledPrinters.Cast<string>().Any(IsMicrosoftPdfPrinter))
        {
            MessageBox.Show(
                owner,
                $"\"{MicrosoftPdfPrinter}\" is not installed.\r\n\r\n" +
                "Turn it on in Windows Features (Control Panel > Programs > Turn Windows features on or off), then try again.",
                "Save as PDF",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return PrintOutcome.NotPrinted;
        }

        // The previous printer is restored in the finally block, so Save as PDF never changes the
        // printer that the next Print or Page Setup starts with.
        string? previousPrinter = _printerSettings.PrinterName;
        _printerSettings.PrinterName = MicrosoftPdfPrinter;

        // Every page regardless of the printer dialog's last page list.
        _printerSettings.PrintRange = PrintRange.AllPages;

        try
        {
            using var document = CreateDocument(job);
            return PrintToPdf(owner, document, job);
        }
        finally
        {
            _printerSettings.PrinterName = previousPrinter;
        }
    }

    /// <inheritdoc />
    public void ShowPreview(IWin32Window owner, PrintJob job)
    {
        ArgumentNullException.ThrowIfNull(job);

        if (!EnsurePrinterInstalled(owner))
        {
            return;
        }

        _printerSettings.PrintRange = PrintRange.AllPages;

        using var document = CreateDocument(job);

        using var dialog = new PrintPreviewDialog
        {
            Document = document,
            UseAntiAlias = true,
            Text = $"Print Preview — {job.Title}",
            StartPosition = FormStartPosition.CenterParent,
            Size = new Size(1000, 900),
            ShowIcon = false
        };

        // Rendering the preview draws through the printer settings, so driver faults are caught
        // here. The result is not needed.
        Run(owner, () => dialog.ShowDialog(owner), job.Title);
    }

    /// <inheritdoc />
    public void ShowPageSetup(IWin32Window owner)
    {
        if (!EnsurePrinterInstalled(owner))
        {
            return;
        }

        using var dialog = new PageSetupDialog
        {
            PageSettings = _pageSettings,
            PrinterSettings = _printerSettings,
            EnableMetric = true
        };

        Run(owner, () => dialog.ShowDialog(owner), "Page Setup");
    }

    private PrintOutcome PrintToPdf(IWin32Window owner, DirectionsPrintDocument document, PrintJob job)
    {
        using var dialog = new SaveFileDialog
        {
            Title = "Save directions as PDF",
            Filter = "PDF files (*.pdf)|*.pdf",
            DefaultExt = "pdf",
            AddExtension = true,
            OverwritePrompt = true,
            FileName = job.FileNameStem + ".pdf",
            InitialDirectory = _lastPdfFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };

        if (dialog.ShowDialog(owner) != DialogResult.OK)
        {
            return PrintOutcome.NotPrinted;
        }

        // An absolute filename keeps the driver out of %USERPROFILE% no matter what its last job used.
        string path = Path.GetFullPath(dialog.FileName);
        // The folder is remembered only for the lifetime of this instance. The next save prompt
        // opens there instead of in Documents.
        _lastPdfFolder = Path.GetDirectoryName(path);

        // PrintToFile is cleared again in the finally block so a later ordinary print does not go
        // to a file. PrintFileName is left set but only matters while PrintToFile is true.
        _printerSettings.PrintToFile = true;
        _printerSettings.PrintFileName = path;

        try
        {
            bool printed = Run(owner, document.Print, job.Title);
            if (printed)
            {
                _logger.LogInformation("Directions saved as PDF to {Path}", path);
            }

            // A failure inside Run has already been shown and logged, so the caller only sees
            // NotPrinted with no file.
            return printed ? new PrintOutcome(true, path) : PrintOutcome.NotPrinted;
        }
        finally
        {
            _printerSettings.PrintToFile = false;
        }
    }

    private DirectionsPrintDocument CreateDocument(PrintJob job) =>
        new DirectionsPrintDocument(job.Content, job.AsMarkdown, job.Title, job.Summary)
        {
            PrinterSettings = _printerSettings,
            DefaultPageSettings = _pageSettings
        };

    /// <summary>
    /// Ordinal, case-insensitive match. A null name never matches.
    /// </summary>
    private static bool IsMicrosoftPdfPrinter(string? printerName) =>
        string.Equals(printerName, MicrosoftPdfPrinter, StringComparison.OrdinalIgnoreCase);

    private static bool EnsurePrinterInstalled(IWin32Window? owner)
    {
        // Print, preview and page setup need at least one installed printer. SaveAsPdf checks for
        // the PDF printer by name instead.
        if (PrinterSettings.InstalledPrinters.Count > 0)
        {
            return true;
        }

        MessageBox.Show(
            owner,
            "No printer is installed. Add a printer in Windows Settings, then try again.",
            "Print",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
        return false;
    }

    /// <summary>
    /// Runs a system dialog or printer call, reporting a printer fault instead of letting it escape
    /// the message loop and close the program.
    /// </summary>
    private bool Run(IWin32Window owner, Action action, string title)
    {
        // Only the listed exception types are caught and reported. Any other exception still
        // propagates to the caller.
        try
        {
            action();
            return true;
        }
        catch (Exception ex) when (ex is InvalidPrinterException or System.Runtime.InteropServices.ExternalException
            or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Printing \"{Title}\" failed", title);
            MessageBox.Show(
                owner,
                "The directions could not be printed:\r\n\r\n" + ex.Message,
                "Print",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return false;
        }
    }
}
