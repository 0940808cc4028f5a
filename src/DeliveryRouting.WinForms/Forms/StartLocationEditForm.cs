/*
 * Edits one saved start position on a copy of it. Initialize fills the boxes before the dialog is
 * shown. Locate geocodes the address with the routing provider for the chosen map provider and
 * writes the match's coordinates into the boxes. OK parses the boxes into a fresh clone and hands
 * it to the store. The dialog closes with OK only after the store accepts the location; on a bad
 * coordinate or a refused save it stays open with a red message.
 */
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using DeliveryRouting.Core.Abstractions;
using DeliveryRouting.Core.Exceptions;
using DeliveryRouting.Core.Models;
using DeliveryRouting.WinForms.Infrastructure;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DeliveryRouting.WinForms.Forms;

/// <summary>
/// Adds or edits one saved start position. The address can be located with the selected provider,
/// which pins the coordinates of the match.
/// </summary>
public sealed class StartLocationEditForm : Form
{
    private readonly ISavedLocationStore _store;
    private readonly IMapProviderCatalog _catalog;
    private readonly AppOptions _options;
    private readonly ILogger<StartLocationEditForm> _logger;
    /// <summary>
    /// Cancelled when the dialog closes, so a Locate still running does not fill disposed boxes.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();

    /// <summary>
    /// Working copy from Initialize. It is never changed in place, but it is cloned on save, so the
    /// Id and any fields the boxes don't show carry over.
    /// </summary>
    private SavedLocation _location = new();
    private MapProvider _provider;

    private readonly TextBox _nameText = new() { Dock = DockStyle.Fill };
    private readonly TextBox _addressText = new() { Dock = DockStyle.Fill };
    private readonly Button _locateButton = new() { Text = "Locate", AutoSize = true, Margin = new Padding(3, 0, 0, 0) };
    private readonly TextBox _latitudeText = new() { Width = 140 };
    private readonly TextBox _longitudeText = new() { Width = 140 };
    private readonly CheckBox _defaultCheck = new() { Text = "Default start position", AutoSize = true };
    private readonly Label _messageLabel = new() { AutoSize = true, ForeColor = Color.Firebrick, Margin = new Padding(3, 6, 3, 3) };
    /// <summary>
    /// OK has no DialogResult of its own, unlike Cancel, so a click runs SaveLocation and closes
    /// the dialog only when that method sets DialogResult.
    /// </summary>
    private readonly Button _okButton = new() { Text = "OK", AutoSize = true, MinimumSize = new Size(80, 0) };
    private readonly Button _cancelButton = new() { Text = "Cancel", AutoSize = true, MinimumSize = new Size(80, 0), DialogResult = DialogResult.Cancel };

    public StartLocationEditForm(
        ISavedLocationStore store,
        IMapProviderCatalog catalog,
        IOptions<AppOptions> options,
        ILogger<StartLocationEditForm> logger)
    {
        _store = store;
        _catalog = catalog;
        _options = options.Value;
        _logger = logger;
        BuildLayout();
        // The handler is async void. LocateAsync catches the close-time cancellation and
        // RoutingException itself, and any other exception surfaces on the UI thread.
        _locateButton.Click += async (_, _) => await LocateAsync();
        _okButton.Click += (_, _) => SaveLocation();
    }

    /// <summary>
    /// The location as saved. Set when the dialog closes with OK.
    /// </summary>
    public SavedLocation SavedLocation { get; private set; } = new();

    /// <summary>
    /// Fills the fields from a copy of the location. Locate uses the given provider's geocoder.
    /// </summary>
    public void Initialize(SavedLocation location, MapProvider provider)
    {
        _location = location.Clone();
        _provider = provider;
        _nameText.Text = _location.Name;
        _addressText.Text = _location.Address;
        // Shows up to six decimals without trailing zeros, so 43.6532 shows as 43.6532, and an
        // unset coordinate leaves the box empty. The current culture matches the parse in
        // TryReadCoordinate, so the text reads back as the same number.
        _latitudeText.Text = _location.Latitude?.ToString("0.######", CultureInfo.CurrentCulture) ?? string.Empty;
        _longitudeText.Text = _location.Longitude?.ToString("0.######", CultureInfo.CurrentCulture) ?? string.Empty;
        _defaultCheck.Checked = _location.IsDefault;
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Signals a Locate still awaiting the provider to stop; its filtered catch then ends it
        // without a message.
        _closing.Cancel();
        base.OnFormClosed(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _closing.Dispose();
        }

        base.Dispose(disposing);
    }

    private async System.Threading.Tasks.Task LocateAsync()
    {
        string address = _addressText.Text.Trim();
        // A blank address is refused without calling the provider.
        if (address.Length == 0)
        {
            ShowMessage("Enter an address to locate.");
            return;
        }

        IRoutingProvider provider = _catalog.GetRoutingProvider(_provider);
        // Disabling Locate prevents a second, overlapping lookup, and the previous message is
        // cleared before the call.
        _locateButton.Enabled = false;
        UseWaitCursor = true;
        ShowMessage(string.Empty);
        try
        {
            // Only the language from the app options is passed; the closing token lets the call be
            // abandoned when the dialog closes.
            GeoPoint point = await provider.GeocodeAsync(address, new RouteOptions { Language = _options.Language }, _closing.Token);
            _latitudeText.Text = point.Latitude.ToString("0.######", CultureInfo.CurrentCulture);
            _longitudeText.Text = point.Longitude.ToString("0.######", CultureInfo.CurrentCulture);
            ShowMessage($"Located with {provider.DisplayName}.", Color.SeaGreen);
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested)
        {
            // The dialog was closed while locating; there is nothing left to fill.
        }
        catch (RoutingException ex)
        {
            _logger.LogWarning(ex, "Could not locate a start position with {Provider}", _provider);
            ShowMessage(ex.Message);
        }
        finally
        {
            // Also runs after a close-time cancellation, when the controls may already be
            // disposed.
            if (!IsDisposed)
            {
                _locateButton.Enabled = true;
                UseWaitCursor = false;
            }
        }
    }

    /// <summary>
    /// The dialog stays open with the user's input when a coordinate is not a number or the store
    /// refuses the location.
    /// </summary>
    private void SaveLocation()
    {
        // Both boxes must read cleanly. The || stops at the first bad one, so the message and
        // focus go to latitude before longitude.
        if (!TryReadCoordinate(_latitudeText, "Latitude", out double? latitude) ||
            !TryReadCoordinate(_longitudeText, "Longitude", out double? longitude))
        {
            return;
        }

        // A fresh clone per attempt leaves _location untouched when the store refuses, so the user
        // can correct the input and press OK again.
        SavedLocation location = _location.Clone();
        location.Name = _nameText.Text.Trim();
        location.Address = _addressText.Text.Trim();
        location.Latitude = latitude;
        location.Longitude = longitude;
        location.IsDefault = _defaultCheck.Checked;
        try
        {
            // The store may refuse with RouteValidationException, for example when a name is
            // already taken; its message is shown and the dialog stays open.
            _store.Save(location);
        }
        catch (RouteValidationException ex)
        {
            ShowMessage(ex.Message);
            return;
        }

        // Set only after a successful save; assigning DialogResult closes the modal dialog.
        SavedLocation = location;
        DialogResult = DialogResult.OK;
    }

    private bool TryReadCoordinate(TextBox box, string caption, out double? value)
    {
        value = null;
        string text = box.Text.Trim();
        // An empty box is valid and yields null, meaning no pinned coordinate.
        if (text.Length == 0)
        {
            return true;
        }

        // Float accepts a sign, one decimal separator, an exponent and surrounding spaces, but no
        // group separators, so where the decimal is a dot and grouping a comma, 1,234 is refused.
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out double parsed))
        {
            value = parsed;
            return true;
        }

        ShowMessage($"{caption} must be a number, for example 43.6426.");
        box.Focus();
        return false;
    }

    private void ShowMessage(string message, Color? color = null)
    {
        // Errors default to red. Locate passes green for success, and an empty string clears the
        // label.
        _messageLabel.ForeColor = color ?? Color.Firebrick;
        _messageLabel.Text = message;
    }

    private void BuildLayout()
    {
        SuspendLayout();
        Text = "Start Position";
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(520, 240);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        // Enter clicks OK and so runs SaveLocation; Escape clicks Cancel.
        AcceptButton = _okButton;
        CancelButton = _cancelButton;

        // Captions sit in an auto-sized first column, and inputs stretch across the second.
        TableLayoutPanel table = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            Padding = new Padding(8),
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        // The nested row lets the address box take the spare width beside the auto-sized Locate
        // button.
        TableLayoutPanel addressRow = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            AutoSize = true,
            Margin = new Padding(0),
        };
        addressRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        addressRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        addressRow.Controls.Add(_addressText, 0, 0);
        addressRow.Controls.Add(_locateButton, 1, 0);

        AddRow(table, "Name:", _nameText);
        AddRow(table, "Address:", addressRow);
        AddRow(table, "Latitude:", _latitudeText);
        AddRow(table, "Longitude:", _longitudeText);
        // An empty caption keeps the check box and the message under the inputs rather than under
        // the captions.
        AddRow(table, string.Empty, _defaultCheck);
        AddRow(table, string.Empty, _messageLabel);

        // Right-to-left flow puts the first-added Cancel button at the far right, with OK to its
        // left.
        FlowLayoutPanel buttons = new() { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
        buttons.Controls.Add(_cancelButton);
        buttons.Controls.Add(_okButton);

        // The filled table is added before the bottom-docked buttons. WinForms docks the
        // later-added panel first, so the table fills only the space above it.
        Controls.Add(table);
        Controls.Add(buttons);
        ResumeLayout(true);
    }

    private static void AddRow(TableLayoutPanel table, string label, Control control)
    {
        // RowCount++ returns the old count, which is the index of the row being added.
        int row = table.RowCount++;
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Label caption = new() { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 6, 6, 3) };
        table.Controls.Add(caption, 0, row);
        table.Controls.Add(control, 1, row);
    }
}
