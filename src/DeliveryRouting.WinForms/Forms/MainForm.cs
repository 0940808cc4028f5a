/*
 * Runs the main window of a delivery route planner: it builds its controls in code, restores the
 * user's saved choices and delivery list on load, and saves them again whenever the form closes.
 * Calculating a route reads the form into a route request and passes it to the planner with a
 * progress reporter and a cancellation token. The result then fills the directions tree, the
 * summary line and the map. The last result is kept for copy, export, print, preview and PDF
 * output, and is dropped when a different map provider is selected. Deliveries live in a binding
 * list that backs the grid, and the start position combo is reloaded from the saved-location store
 * after each edit.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using DeliveryRouting.Core.Abstractions;
using DeliveryRouting.Core.Exceptions;
using DeliveryRouting.Core.Models;
using DeliveryRouting.WinForms.Controls;
using DeliveryRouting.WinForms.Infrastructure;
using DeliveryRouting.WinForms.Printing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DeliveryRouting.WinForms.Forms;

/// <summary>
/// The form owns all of its child controls as fields, so every handler reaches them directly. The
/// constructor, load, show, close and dispose overrides are the only points where the form's
/// lifetime touches its settings and its services.
/// </summary>
public sealed class MainForm : Form
{
    private readonly IMapProviderCatalog _catalog;
    private readonly IRoutePlanner _planner;
    private readonly IDeliveryFileService _deliveryFiles;
    private readonly IDirectionsFormatter _formatter;
    private readonly ICredentialStore _credentials;
    private readonly IFormFactory _forms;
    private readonly IUserSettingsStore _settingsStore;
    private readonly ISavedLocationStore _locations;
    private readonly IDirectionsPrinter _printer;
    private readonly AppOptions _options;
    private readonly ILogger<MainForm> _logger;

    /// <summary>
    /// The grid's data source, so every add, remove, move and import goes through this list and the
    /// grid follows it. It can hold blank rows typed into the grid; CollectDeliveries filters those
    /// out.
    /// </summary>
    private readonly BindingList<Delivery> _deliveries = new();
    /// <summary>
    /// Non-null only while a calculation runs. CalculateAsync uses it as a re-entry guard, the
    /// Cancel button and form closing cancel it, and CalculateAsync's finally block sets it back to
    /// null.
    /// </summary>
    private CancellationTokenSource? _calculation;
    /// <summary>
    /// The last successful route. Null means no directions are shown, and the output actions return
    /// early. Its Provider is compared with the selected provider to decide whether the route is
    /// kept and redrawn or cleared.
    /// </summary>
    private RouteResult? _lastResult;
    /// <summary>
    /// True until OnLoad has restored the settings, so the provider combo's change handler ignores
    /// the selection that RestoreSettings makes.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Set by RestoreSettings when the stored provider could not be matched. OnShown reads it and
    /// clears it, so the window opens at most once per run.
    /// </summary>
    private bool _showApiKeysOnShown;

    private readonly ToolTip _toolTip;
    private readonly MapView _mapView = new() { Dock = DockStyle.Fill };
    private readonly ComboBox _providerCombo = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    /// <summary>
    /// Editable combo holding SavedLocation items. The user can pick one or type a free address,
    /// and SelectedStart tells the two apart by matching the typed text against each item's
    /// DisplayText.
    /// </summary>
    private readonly ComboBox _startCombo = new()
    {
        Dock = DockStyle.Fill,
        DropDownStyle = ComboBoxStyle.DropDown,
        AutoCompleteMode = AutoCompleteMode.SuggestAppend,
        AutoCompleteSource = AutoCompleteSource.ListItems,
        MaxDropDownItems = 15,
    };
    private readonly Button _saveStartButton = new()
    {
        Text = "Save…",
        AutoSize = true,
        Margin = new Padding(3, 0, 0, 0),
    };
    private readonly Button _manageStartButton = new()
    {
        Text = "Manage…",
        AutoSize = true,
        Margin = new Padding(3, 0, 0, 0),
    };
    /// <summary>
    /// Checked by default. While it is checked, the end address box is disabled and BuildRequest
    /// sends no end address.
    /// </summary>
    private readonly CheckBox _returnToStartCheck = new() { Text = "Return to start when finished", AutoSize = true, Checked = true };
    private readonly TextBox _endAddressText = new() { Dock = DockStyle.Fill, Enabled = false };
    private readonly CheckBox _optimizeCheck = new() { Text = "Optimise stop order", AutoSize = true, Checked = true };
    private readonly CheckBox _trafficCheck = new() { Text = "Use traffic", AutoSize = true, Checked = true };
    private readonly CheckBox _avoidTollsCheck = new() { Text = "Tolls", AutoSize = true };
    private readonly CheckBox _avoidHighwaysCheck = new() { Text = "Highways", AutoSize = true };
    private readonly CheckBox _avoidFerriesCheck = new() { Text = "Ferries", AutoSize = true };
    private readonly ComboBox _unitsCombo = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
    /// <summary>
    /// The picker's own check box decides whether a departure time is sent at all. Unticked,
    /// BuildRequest passes null.
    /// </summary>
    private readonly DateTimePicker _departurePicker = new()
    {
        Format = DateTimePickerFormat.Custom,
        CustomFormat = "ddd MMM d, yyyy  h:mm tt",
        ShowCheckBox = true,
        Checked = false,
        Width = 220,
    };
    /// <summary>
    /// Green text when the provider is configured, red otherwise. UpdateProviderStatus limits the
    /// clickable area to the trailing prompt, and a click opens the API keys window.
    /// </summary>
    private readonly LinkLabel _providerStatusLink = new() { AutoSize = true, Margin = new Padding(3, 6, 3, 3) };

    private readonly DataGridView _grid = new();
    private readonly Button _importButton = new() { Text = "Import CSV…", AutoSize = true };
    private readonly Button _removeButton = new() { Text = "Remove", AutoSize = true };
    private readonly Button _moveUpButton = new() { Text = "Move Up", AutoSize = true };
    private readonly Button _moveDownButton = new() { Text = "Move Down", AutoSize = true };
    private readonly Button _clearButton = new() { Text = "Clear", AutoSize = true };
    private readonly Button _calculateButton = new() { Text = "Calculate Route", AutoSize = true, Padding = new Padding(10, 4, 10, 4) };
    private readonly Button _cancelButton = new() { Text = "Cancel", AutoSize = true, Enabled = false, Padding = new Padding(6, 4, 6, 4) };

    private readonly TreeView _directionsTree = new() { Dock = DockStyle.Fill, ShowNodeToolTips = true, HideSelection = false, FullRowSelect = true, ShowLines = false };
    private readonly Label _summaryLabel = new()
    {
        Text = "No route calculated.",
        AutoSize = true,
        Margin = new Padding(3, 8, 3, 3),
    };
    private readonly Button _exportDirectionsButton = new() { Text = "Export…", AutoSize = true, Enabled = false };
    private readonly Button _copyDirectionsButton = new() { Text = "Copy", AutoSize = true, Enabled = false };
    private readonly CheckBox _markdownCheck = new()
    {
        Text = "Markdown",
        AutoSize = true,
        Checked = true,
        Margin = new Padding(3, 7, 6, 3),
    };
    private readonly ToolStripStatusLabel _statusLabel = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft, Text = "Ready." };
    private readonly ToolStripProgressBar _progressBar = new() { Style = ProgressBarStyle.Marquee, Visible = false, Width = 160 };

    /// <summary>
    /// Panel1 is the fixed-width left column with route settings and deliveries. Its width is set
    /// in ApplySplitterLayout once the form has its real size.
    /// </summary>
    private readonly SplitContainer _mainSplit = new() { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1, SplitterWidth = 6 };
    /// <summary>
    /// Horizontal split, with the map in Panel1 above and the directions in Panel2 below.
    /// </summary>
    private readonly SplitContainer _rightSplit = new() { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterWidth = 6 };
    private readonly GroupBox _routeGroup = new()
    {
        Text = "Route",
        Dock = DockStyle.Fill,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        Padding = new Padding(8),
    };
    private readonly GroupBox _deliveriesGroup = new() { Text = "Deliveries", Dock = DockStyle.Fill, Padding = new Padding(8) };
    private readonly ToolStripMenuItem _fileMenu = new("&File");
    private readonly ToolStripMenuItem _toolsMenu = new("&Tools");
    /// <summary>
    /// The three directions output items start disabled. ShowDirections enables them and
    /// ClearResults disables them again, together with the Copy and Export buttons.
    /// </summary>
    private readonly ToolStripMenuItem _printMenuItem = new("&Print Directions…")
    {
        Enabled = false,
        ShortcutKeys = Keys.Control | Keys.P,
    };
    private readonly ToolStripMenuItem _printPreviewMenuItem = new("Print Pre&view…") { Enabled = false };
    private readonly ToolStripMenuItem _savePdfMenuItem = new("Save Directions as P&DF…") { Enabled = false };

    /// <summary>
    /// Dependencies are stored before any layout work because BuildLayout reads the catalog and the
    /// options. WireEvents runs last, so every control exists when its handlers are attached.
    /// </summary>
    public MainForm(
        IMapProviderCatalog catalog,
        IRoutePlanner planner,
        IDeliveryFileService deliveryFiles,
        IDirectionsFormatter formatter,
        ICredentialStore credentials,
        IFormFactory forms,
        IUserSettingsStore settingsStore,
        ISavedLocationStore locations,
        IDirectionsPrinter printer,
        IOptions<AppOptions> options,
        ILogger<MainForm> logger)
    {
        _catalog = catalog;
        _planner = planner;
        _deliveryFiles = deliveryFiles;
        _formatter = formatter;
        _credentials = credentials;
        _forms = forms;
        _settingsStore = settingsStore;
        _locations = locations;
        _printer = printer;
        _options = options.Value;
        _logger = logger;
        // Created before BuildLayout, because the layout builders call SetToolTip on it.
        _toolTip = new ToolTip { AutoPopDelay = 15000 };
        InitializeComponent();
        BuildLayout();
        WireEvents();
    }

    /// <summary>
    /// Falls back to the configured default provider when no combo item is selected, for example
    /// before RestoreSettings has chosen one, so callers get a provider value in every case.
    /// </summary>
    private MapProvider SelectedProvider =>
        _providerCombo.SelectedItem is ProviderItem item ? item.Provider : _options.DefaultProvider;

    /// <summary>
    /// The order matters. Splitters are sized first, then settings are restored while _loading is
    /// still true. Only after that are provider changes handled, and the map is drawn for the
    /// restored provider; with no result yet, that is an empty map.
    /// </summary>
    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        ApplySplitterLayout();
        RestoreSettings();
        _loading = false;
        UpdateProviderStatus();
        await RefreshMapAsync();
    }

    // Auto-open the API Keys window once the main window is on screen, if the chosen
    // provider still needs credentials.
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (_showApiKeysOnShown)
        {
            _showApiKeysOnShown = false;
            OpenApiKeys();
        }
    }

    /// <summary>
    /// Cancels any running calculation, then saves the settings, including the current grid
    /// contents, before the base closing logic runs.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        _calculation?.Cancel();
        SaveSettings();
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Unsubscribes from the credential store's Changed event so the store no longer holds a
    /// reference to this form.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _calculation?.Dispose();
            _credentials.Changed -= OnCredentialsChanged;
        }

        base.Dispose(disposing);
    }

    // ------------------------------------------------------------------ events

    private void WireEvents()
    {
        // Each provider change re-checks credentials, can drop the last result and redraws the
        // map; see OnProviderChangedAsync.
        _providerCombo.SelectedIndexChanged += async (_, _) => await OnProviderChangedAsync();
        // Keeps the end address box usable only when the route does not return to the start.
        _returnToStartCheck.CheckedChanged += (_, _) => _endAddressText.Enabled = !_returnToStartCheck.Checked;

        _calculateButton.Click += async (_, _) => await CalculateAsync();
        // Only requests cancellation. The busy state is reset by CalculateAsync's finally block
        // once the planner stops.
        _cancelButton.Click += (_, _) => _calculation?.Cancel();
        _removeButton.Click += (_, _) => RemoveSelectedDeliveries();
        // An offset of one position up or down. MoveSelectedDelivery ignores a move past either
        // end of the list.
        _moveUpButton.Click += (_, _) => MoveSelectedDelivery(-1);
        _moveDownButton.Click += (_, _) => MoveSelectedDelivery(1);
        _clearButton.Click += (_, _) => ClearDeliveries();
        _importButton.Click += (_, _) => ImportDeliveries();
        _exportDirectionsButton.Click += (_, _) => ExportDirections();
        _copyDirectionsButton.Click += (_, _) => CopyDirections();

        _grid.DataError += OnGridDataError;
        // Mono's grid adds its own item on entering the new row and then loses track of it and
        // throws, so there the item is added here and the rows rebuilt first.
        _grid.CellEnter += (_, e) =>
        {
            // The Mono.Runtime type is looked up by name. When it is not found, this branch does
            // nothing and the grid handles the new row itself.
            if (Type.GetType("Mono.Runtime") != null && e.RowIndex == _grid.NewRowIndex)
            {
                _grid.BindingContext[_deliveries].AddNew();
                _deliveries.ResetBindings();
            }
        };
        // Removed again in Dispose. The handler itself deals with calls arriving off the UI
        // thread.
        _credentials.Changed += OnCredentialsChanged;
    }

    /// <summary>
    /// Called from OnLoad while _loading is true. The provider is stored as the enum name's text.
    /// If that text fails to parse, or names a provider missing from the combo, saved is null: the
    /// default provider is selected and the API keys window is scheduled to open once the form is
    /// shown. Because items are found by provider value, not by index, the alphabetical combo order
    /// does not matter.
    /// </summary>
    private void RestoreSettings()
    {
        UserSettings settings = _settingsStore.Load();
        ProviderItem? saved = Enum.TryParse<MapProvider>(settings.Provider, out MapProvider parsed)
            ? _providerCombo.Items.OfType<ProviderItem>().FirstOrDefault(p => p.Provider == parsed)
            : null;
        ProviderItem fallback = _providerCombo.Items.OfType<ProviderItem>()
            .FirstOrDefault(p => p.Provider == _options.DefaultProvider)!;
        _showApiKeysOnShown = saved is null;
        // If even the default provider has no combo item, the catalog's first routing provider is
        // selected.
        _providerCombo.SelectedItem = saved ?? fallback
            ?? _providerCombo.Items.OfType<ProviderItem>().First(p => p.Provider == _catalog.RoutingProviders[0].Provider);

        RestoreStart(settings);
        _endAddressText.Text = settings.EndAddress;
        _returnToStartCheck.Checked = settings.ReturnToStart;
        _endAddressText.Enabled = !settings.ReturnToStart;
        _optimizeCheck.Checked = settings.OptimizeOrder;
        _trafficCheck.Checked = settings.UseTraffic;
        _avoidTollsCheck.Checked = settings.AvoidTolls;
        _avoidHighwaysCheck.Checked = settings.AvoidHighways;
        _avoidFerriesCheck.Checked = settings.AvoidFerries;
        // A stored unit of null falls back to the configured default units.
        _unitsCombo.SelectedItem = settings.Units ?? _options.DefaultUnits;
        _markdownCheck.Checked = settings.DirectionsAsMarkdown;

        // The new-row placeholder is off while rows are added: Mono's grid otherwise takes the first
        // added row for a row the user started and throws.
        _grid.AllowUserToAddRows = false;
        // The deliveries are added one at a time, so the binding list raises a change for each and
        // the grid gets a row per delivery.
        foreach (Delivery delivery in settings.Deliveries)
        {
            _deliveries.Add(delivery);
        }

        _grid.AllowUserToAddRows = true;
    }

    /// <summary>
    /// EndEdit commits a cell that is still being edited, so its value reaches the bound Delivery
    /// before CollectDeliveries reads the list. A start that matches a saved location stores both
    /// its id and its address; a typed start stores only the trimmed text with a null id. Units
    /// fall back to miles when the combo has no selection.
    /// </summary>
    private void SaveSettings()
    {
        _grid.EndEdit();
        UserSettings settings = new()
        {
            Provider = SelectedProvider.ToString(),
            StartLocationId = SelectedStart()?.Id,
            StartAddress = SelectedStart()?.Address ?? _startCombo.Text.Trim(),
            EndAddress = _endAddressText.Text.Trim(),
            ReturnToStart = _returnToStartCheck.Checked,
            OptimizeOrder = _optimizeCheck.Checked,
            UseTraffic = _trafficCheck.Checked,
            AvoidTolls = _avoidTollsCheck.Checked,
            AvoidHighways = _avoidHighwaysCheck.Checked,
            AvoidFerries = _avoidFerriesCheck.Checked,
            Units = (DistanceUnit)(_unitsCombo.SelectedItem ?? DistanceUnit.Miles),
            DirectionsAsMarkdown = _markdownCheck.Checked,
            Deliveries = CollectDeliveries(),
        };
        _settingsStore.Save(settings);
    }

    /// <summary>
    /// Ignored during load. A result from a different provider is cleared because its directions
    /// and map belong to that provider; a result from the same provider is kept. The map is redrawn
    /// on every change.
    /// </summary>
    private async System.Threading.Tasks.Task OnProviderChangedAsync()
    {
        if (_loading)
        {
            return;
        }

        UpdateProviderStatus();
        if (_lastResult is not null && _lastResult.Provider != SelectedProvider)
        {
            ClearResults();
            SetStatus("Map provider changed — click Calculate Route to plan with the new provider.");
        }

        await RefreshMapAsync();
    }

    /// <summary>
    /// The store may raise Changed off the UI thread. The handler then re-posts itself with
    /// BeginInvoke and returns, so the status update always runs on the UI thread.
    /// </summary>
    private void OnCredentialsChanged(object? sender, EventArgs e)
    {
        if (InvokeRequired)
        {
            BeginInvoke(() => OnCredentialsChanged(sender, e));
            return;
        }

        UpdateProviderStatus();
    }

    /// <summary>
    /// Enables only the traffic and avoid options that the selected provider supports. Disabling a
    /// box leaves its checked state as it was. The status link text and the optimise tool tip are
    /// rebuilt from the provider's name and capabilities.
    /// </summary>
    private void UpdateProviderStatus()
    {
        IRoutingProvider provider = _catalog.GetRoutingProvider(SelectedProvider);
        ProviderCapabilities capabilities = provider.Capabilities;

        _avoidTollsCheck.Enabled = capabilities.SupportsAvoidTolls;
        _avoidHighwaysCheck.Enabled = capabilities.SupportsAvoidHighways;
        _avoidFerriesCheck.Enabled = capabilities.SupportsAvoidFerries;
        _trafficCheck.Enabled = capabilities.SupportsTraffic;

        const string link = "Enter API key…";
        if (provider.IsConfigured)
        {
            _providerStatusLink.Text = $"✓ {provider.DisplayName} is configured.";
            // An empty link area, so no part of the configured message is clickable.
            _providerStatusLink.LinkArea = new LinkArea(0, 0);
            _providerStatusLink.ForeColor = Color.SeaGreen;
        }
        else
        {
            _providerStatusLink.Text = $"{provider.DisplayName} needs credentials. {link}";
            // The link covers only the trailing prompt: its start is the text length minus the
            // prompt's 14 characters. For example, with a 40-character text the link covers
            // characters 26 to 39.
            _providerStatusLink.LinkArea = new LinkArea(_providerStatusLink.Text.Length - link.Length, link.Length);
            _providerStatusLink.ForeColor = Color.Firebrick;
        }

        // The tool tip states MaxStopsPerRequest less two; for example, a limit of 25 reads as "up
        // to 23 stops".
        string optimiseTip = capabilities.SupportsWaypointOptimization
            ? $"{provider.DisplayName} optimises up to {capabilities.MaxStopsPerRequest - 2} stops natively; larger runs use the built-in optimiser."
            : $"{provider.DisplayName} has no multi-stop optimisation; the built-in optimiser orders stops.";
        _toolTip.SetToolTip(_optimizeCheck, optimiseTip);
    }

    /// <summary>
    /// EndEdit runs before the guard so a cell being edited is part of the request. A call made
    /// while another run is active returns at once. An unconfigured provider gets the credentials
    /// prompt and no request is built. The token source is also kept in a local, so the finally
    /// block disposes exactly the one this run created.
    /// </summary>
    private async System.Threading.Tasks.Task CalculateAsync()
    {
        _grid.EndEdit();
        if (_calculation is not null)
        {
            return;
        }

        IRoutingProvider provider = _catalog.GetRoutingProvider(SelectedProvider);
        if (!provider.IsConfigured)
        {
            PromptForCredentials(provider.DisplayName);
            return;
        }

        RouteRequest request = BuildRequest();
        CancellationTokenSource calculation = new();
        _calculation = calculation;
        SetBusy(true);
        try
        {
            // Progress<string> is created on the UI thread, so status texts reported by the
            // planner are posted back to that thread.
            Progress<string> progress = new(SetStatus);
            RouteResult result = await _planner.PlanAsync(SelectedProvider, request, progress, calculation.Token);
            _lastResult = result;
            // Directions are filled before the map is rendered, so the tree and summary appear
            // even when rendering fails; RenderMapAsync reports its own expected errors.
            ShowDirections(result);
            await ShowRouteMapAsync(result);
            string summary =
                $"{_formatter.FormatDistance(result.TotalDistanceMeters, result.Options.Units)}, " +
                $"{_formatter.FormatDuration(result.TotalDuration)} driving";
            SetStatus($"Route calculated with {provider.DisplayName}: {summary}.");
        }
        catch (OperationCanceledException)
        {
            SetStatus("Calculation cancelled.");
        }
        catch (ProviderNotConfiguredException)
        {
            // The planner can still find the provider unconfigured, and then the same prompt as
            // before the run is shown.
            PromptForCredentials(provider.DisplayName);
        }
        catch (RouteValidationException ex)
        {
            // Validation problems are shown as information and are not logged.
            SetStatus(ex.Message);
            MessageBox.Show(this, ex.Message, "Check the route", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (RoutingException ex)
        {
            // Provider errors are logged as warnings with their message shown; any other exception
            // is logged as an error below, with a prefixed message.
            _logger.LogWarning(ex, "Route calculation failed with {Provider}", SelectedProvider);
            SetStatus("Route calculation failed.");
            MessageBox.Show(this, ex.Message, $"{provider.DisplayName} error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error calculating route with {Provider}", SelectedProvider);
            SetStatus("Route calculation failed.");
            MessageBox.Show(this, "An unexpected error occurred: " + ex.Message, "Delivery Routing", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Clearing the field reopens the guard for the next run. A failed or cancelled run
            // leaves _lastResult and the shown directions from the previous success unchanged.
            _calculation = null;
            calculation.Dispose();
            SetBusy(false);
        }
    }

    /// <summary>
    /// A start that matches a saved location supplies its address, coordinates and name; a typed
    /// address supplies only text, so StartLocation and StartName are null. UseTraffic is also
    /// gated by Enabled, so a provider without traffic support never receives it, even if the box
    /// stayed checked from another provider. The departure DateTimeOffset takes the local offset of
    /// the picker's value.
    /// </summary>
    private RouteRequest BuildRequest()
    {
        RouteOptions options = new()
        {
            OptimizeOrder = _optimizeCheck.Checked,
            UseTraffic = _trafficCheck.Checked && _trafficCheck.Enabled,
            AvoidTolls = _avoidTollsCheck.Checked,
            AvoidHighways = _avoidHighwaysCheck.Checked,
            AvoidFerries = _avoidFerriesCheck.Checked,
            Units = (DistanceUnit)(_unitsCombo.SelectedItem ?? DistanceUnit.Miles),
            DepartureTime = _departurePicker.Checked ? new DateTimeOffset(_departurePicker.Value) : null,
            Language = _options.Language,
        };
        SavedLocation? start = SelectedStart();
        return new RouteRequest
        {
            StartAddress = start?.Address ?? _startCombo.Text.Trim(),
            StartLocation = start?.Location,
            StartName = start?.Name,
            EndAddress = _returnToStartCheck.Checked ? null : _endAddressText.Text.Trim(),
            ReturnToStart = _returnToStartCheck.Checked,
            Deliveries = CollectDeliveries(),
            Options = options,
        };
    }

    /// <summary>
    /// Keeps rows that have a non-blank address, a location or a non-blank name. A row holding only
    /// notes is dropped, while a row with just a name stays. The result is a new list, but its
    /// Delivery objects are the same instances that the grid edits.
    /// </summary>
    private List<Delivery> CollectDeliveries()
    {
        return _deliveries
            .Where(d => !string.IsNullOrWhiteSpace(d.Address) || d.Location.HasValue || !string.IsNullOrWhiteSpace(d.Name))
            .ToList();
    }

    /// <summary>
    /// Rebuilds the tree: a Notes node comes first when the result has warnings, then one node per
    /// leg, numbered from 1, with its distance and duration. Each leg node holds its steps and any
    /// notes of the delivery at the leg's end. BeginUpdate and EndUpdate suppress repainting during
    /// the rebuild, then the summary label and output actions are updated.
    /// </summary>
    private void ShowDirections(RouteResult result)
    {
        DistanceUnit units = result.Options.Units;
        // Counts only stops of kind Delivery; stops of other kinds are not included in the summary
        // count.
        int deliveryCount = result.Stops.Count(s => s.Kind == StopKind.Delivery);
        _directionsTree.BeginUpdate();
        _directionsTree.Nodes.Clear();

        if (result.Warnings.Count > 0)
        {
            TreeNode warnings = new($"Notes ({result.Warnings.Count})") { ForeColor = Color.DarkGoldenrod };
            foreach (string warning in result.Warnings)
            {
                warnings.Nodes.Add(warning);
            }

            _directionsTree.Nodes.Add(warnings);
            warnings.Expand();
        }

        for (int i = 0; i < result.Legs.Count; i++)
        {
            RouteLeg leg = result.Legs[i];
            TreeNode legNode = new(
                $"{i + 1}. {leg.From.Label} → {leg.To.Label}    " +
                $"{_formatter.FormatDistance(leg.DistanceMeters, units)} · {_formatter.FormatDuration(leg.Duration)}")
            {
                Tag = leg,
                ToolTipText = leg.To.Address,
            };
            foreach (RouteStep step in leg.Steps)
            {
                // A step with zero or negative distance shows only its instruction, with no
                // bracketed distance.
                string distance = step.DistanceMeters > 0 ? "  (" + _formatter.FormatDistance(step.DistanceMeters, units) + ")" : string.Empty;
                legNode.Nodes.Add(new TreeNode(step.Instruction + distance) { Tag = step });
            }

            string? notes = leg.To.Delivery?.Notes;
            if (!string.IsNullOrWhiteSpace(notes))
            {
                legNode.Nodes.Add(new TreeNode("Delivery notes: " + notes) { ForeColor = Color.SteelBlue });
            }

            _directionsTree.Nodes.Add(legNode);
        }

        // The first leg is found by its RouteLeg tag, so the Notes node is skipped; only that leg
        // is expanded.
        _directionsTree.Nodes.Cast<TreeNode>()
            .FirstOrDefault(n => n.Tag is RouteLeg)?.Expand();
        _directionsTree.EndUpdate();

        StringBuilder summary = new();
        summary.Append(
            $"{_formatter.FormatDistance(result.TotalDistanceMeters, units)} · " +
            $"{_formatter.FormatDuration(result.TotalDuration)} · " +
            $"{deliveryCount} deliveries · " +
            _catalog.GetRoutingProvider(result.Provider).DisplayName);
        // The optimisation method is appended only when the result reports one.
        if (result.OptimizationMethod is not null)
        {
            summary.Append($" · order optimised ({result.OptimizationMethod})");
        }

        _summaryLabel.Text = summary.ToString();
        _exportDirectionsButton.Enabled = true;
        _copyDirectionsButton.Enabled = true;
        _printMenuItem.Enabled = true;
        _printPreviewMenuItem.Enabled = true;
        _savePdfMenuItem.Enabled = true;
    }

    /// <summary>
    /// Returns the directions area to its initial state and disables every output action, so none
    /// of them can act on a route that no longer matches.
    /// </summary>
    private void ClearResults()
    {
        _lastResult = null;
        _directionsTree.Nodes.Clear();
        _summaryLabel.Text = "No route calculated.";
        _exportDirectionsButton.Enabled = false;
        _copyDirectionsButton.Enabled = false;
        _printMenuItem.Enabled = false;
        _printPreviewMenuItem.Enabled = false;
        _savePdfMenuItem.Enabled = false;
    }

    private async System.Threading.Tasks.Task RefreshMapAsync()
    {
        // Redraws the last route when it belongs to the selected provider, and
        // shows an empty map otherwise.
        MapViewModel model = _lastResult is not null && _lastResult.Provider == SelectedProvider
            ? MapViewModel.FromResult(_lastResult, _options.DefaultCenter)
            : MapViewModel.Empty(_options.DefaultCenter);
        await RenderMapAsync(SelectedProvider, model);
    }

    /// <summary>
    /// Uses the result's own provider rather than the current combo selection.
    /// </summary>
    private async System.Threading.Tasks.Task ShowRouteMapAsync(RouteResult result)
    {
        await RenderMapAsync(result.Provider, MapViewModel.FromResult(result, _options.DefaultCenter));
    }

    /// <summary>
    /// Asks the provider's map renderer for HTML, then loads it into the map view. Only routing,
    /// invalid-operation and I/O errors are caught, logged and shown in the status bar; any other
    /// exception reaches the caller. No cancellation token is passed, so a render cannot be
    /// cancelled.
    /// </summary>
    private async System.Threading.Tasks.Task RenderMapAsync(MapProvider provider, MapViewModel model)
    {
        try
        {
            string html = await _catalog.GetMapRenderer(provider).RenderAsync(model, CancellationToken.None);
            await _mapView.ShowHtmlAsync(html);
        }
        catch (Exception ex) when (ex is RoutingException or InvalidOperationException or IOException)
        {
            _logger.LogWarning(ex, "Could not render the {Provider} map", provider);
            SetStatus("The map could not be displayed: " + ex.Message);
        }
    }

    /// <summary>
    /// Only a Yes answer opens the API keys window; No leaves everything as it was.
    /// </summary>
    private void PromptForCredentials(string providerName)
    {
        DialogResult answer = MessageBox.Show(
            this,
            $"{providerName} needs an API key before it can calculate routes.\r\n\r\n" +
            "Open the API Keys window now?",
            "API key required",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Information);
        if (answer == DialogResult.Yes)
        {
            OpenApiKeys();
        }
    }

    // ------------------------------------------------------------ start positions

    private void RestoreStart(UserSettings settings)
    {
        // Lookup order: the saved location id, then a remembered typed address, then the store's
        // default location. With no default, ReloadStartLocations gets a null id and leaves the
        // box empty.
        SavedLocation? byId = _locations.Find(settings.StartLocationId);
        if (byId is not null)
        {
            ReloadStartLocations(byId.Id, null);
        }
        else if (!string.IsNullOrWhiteSpace(settings.StartAddress))
        {
            // A remembered street address that was typed in rather than saved as a location.
            ReloadStartLocations(null, settings.StartAddress);
        }
        else
        {
            ReloadStartLocations(_locations.GetDefault()?.Id, null);
        }
    }

    /// <summary>
    /// Matches by exact DisplayText after trimming. Typed text that equals a saved location's
    /// display text counts as that location, and editing any character turns it back into free
    /// text. When display texts repeat, the first match wins.
    /// </summary>
    private SavedLocation? SelectedStart()
    {
        string typed = _startCombo.Text.Trim();
        return _startCombo.Items.OfType<SavedLocation>().FirstOrDefault(l => l.DisplayText == typed);
    }

    /// <summary>
    /// Refills the combo from the store on every call, so new, renamed and deleted locations show
    /// up. If selectId matches a location, that item is selected; otherwise the selection is
    /// cleared and fallbackText goes into the edit box, which is emptied when fallbackText is null.
    /// </summary>
    private void ReloadStartLocations(string? selectId, string? fallbackText)
    {
        IReadOnlyList<SavedLocation> locations = _locations.GetAll();
        _startCombo.BeginUpdate();
        _startCombo.Items.Clear();
        _startCombo.Items.AddRange(locations.Cast<object>().ToArray());
        _startCombo.EndUpdate();

        SavedLocation? chosen = locations.FirstOrDefault(l => l.Id == selectId);
        if (chosen is not null)
        {
            _startCombo.SelectedItem = chosen;
            return;
        }

        // The index is cleared before the text is set, so the typed text is not replaced by a
        // selected item's text.
        _startCombo.SelectedIndex = -1;
        _startCombo.Text = fallbackText ?? string.Empty;
    }

    /// <summary>
    /// Edits the matched location, or a new one prefilled with the typed address. Cancelling the
    /// dialog leaves the combo untouched; on OK the list is reloaded and the saved location is
    /// selected by its id.
    /// </summary>
    private void SaveStartLocation()
    {
        SavedLocation? existing = SelectedStart();
        SavedLocation location = existing ?? new SavedLocation { Address = _startCombo.Text.Trim() };
        using StartLocationEditForm edit = _forms.Create<StartLocationEditForm>();
        edit.Initialize(location, SelectedProvider);
        if (edit.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        ReloadStartLocations(edit.SavedLocation.Id, null);
        SetStatus($"Start position \"{edit.SavedLocation.Name}\" saved.");
    }

    /// <summary>
    /// The current address is captured before the dialog opens. If the chosen id no longer exists,
    /// for example because it was deleted in the dialog, the combo shows that address as typed
    /// text. Cancelling keeps the previously selected id.
    /// </summary>
    private void ManageStartLocations()
    {
        SavedLocation? selected = SelectedStart();
        string typed = selected?.Address ?? _startCombo.Text.Trim();
        using StartLocationsForm manage = _forms.Create<StartLocationsForm>();
        manage.Initialize(SelectedProvider, selected?.Id);
        string? chosenId = manage.ShowDialog(this) == DialogResult.OK ? manage.SelectedLocationId : selected?.Id;
        ReloadStartLocations(chosenId, typed);
    }

    /// <summary>
    /// After OK the status is refreshed and the map is redrawn without awaiting; RenderMapAsync
    /// handles its expected errors itself.
    /// </summary>
    private void OpenApiKeys()
    {
        using ApiKeysForm apiKeys = _forms.Create<ApiKeysForm>();
        apiKeys.SelectProvider(SelectedProvider);
        if (apiKeys.ShowDialog(this) == DialogResult.OK)
        {
            UpdateProviderStatus();
            _ = RefreshMapAsync();
        }
    }

    // -------------------------------------------------------------- deliveries

    private void RemoveSelectedDeliveries()
    {
        // With cell selection, SelectedRows holds rows only when whole rows are selected, for
        // example through the row headers; otherwise the current row's delivery is removed. The
        // new-row placeholder is skipped because it is not yet an item in the list.
        List<Delivery> selected = _grid.SelectedRows.Cast<DataGridViewRow>()
            .Where(r => !r.IsNewRow)
            .Select(r => r.DataBoundItem)
            .OfType<Delivery>()
            .ToList();
        if (selected.Count == 0 && _grid.CurrentRow?.DataBoundItem is Delivery current)
        {
            selected.Add(current);
        }

        foreach (Delivery delivery in selected)
        {
            _deliveries.Remove(delivery);
        }
    }

    /// <summary>
    /// Removes the delivery and reinserts it at the new index, then puts the current cell in the
    /// same column of the new row, so repeated clicks keep moving the same delivery. For example,
    /// from 2 with offset -1 gives 1, while from 0 with offset -1 gives -1 and nothing happens. A
    /// from of -1 means the current row is not in the list.
    /// </summary>
    private void MoveSelectedDelivery(int offset)
    {
        if (_grid.CurrentRow?.DataBoundItem is not Delivery delivery)
        {
            return;
        }

        int from = _deliveries.IndexOf(delivery);
        int to = from + offset;
        if (from < 0 || to < 0 || to >= _deliveries.Count)
        {
            return;
        }

        // The column is read before the list changes, because the grid's current cell moves while
        // the rows are rebuilt.
        int column = Math.Max(0, _grid.CurrentCell?.ColumnIndex ?? 0);
        _deliveries.RemoveAt(from);
        _deliveries.Insert(to, delivery);
        _grid.CurrentCell = _grid.Rows[to].Cells[column];
    }

    /// <summary>
    /// Asks nothing when the list is already empty; otherwise the list is cleared only after Yes.
    /// </summary>
    private void ClearDeliveries()
    {
        if (_deliveries.Count == 0)
        {
            return;
        }

        if (MessageBox.Show(this, "Remove all deliveries?", "Clear deliveries", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
        {
            _deliveries.Clear();
        }
    }

    /// <summary>
    /// The whole file is parsed before any question is asked, so a parse error leaves the list as
    /// it was. If the grid already holds real deliveries, Yes replaces them, No appends and Cancel
    /// aborts; with only blank rows, the list is replaced without asking. The samples folder next
    /// to the executable is offered first.
    /// </summary>
    private void ImportDeliveries()
    {
        using OpenFileDialog dialog = new()
        {
            Title = "Import deliveries",
            Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
            InitialDirectory = Path.Combine(AppContext.BaseDirectory, "samples"),
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            IReadOnlyList<Delivery> imported;
            // A byte-order mark, if present, chooses the encoding; without one the reader uses
            // UTF-8.
            using (StreamReader reader = new(dialog.FileName, detectEncodingFromByteOrderMarks: true))
            {
                imported = _deliveryFiles.Read(reader);
            }

            bool replace = true;
            if (CollectDeliveries().Count > 0)
            {
                DialogResult answer = MessageBox.Show(
                    this,
                    $"Import {imported.Count} deliveries.\r\n\r\n" +
                    "Yes = replace the current list\r\nNo = add to the current list",
                    "Import deliveries",
                    MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Question);
                if (answer == DialogResult.Cancel)
                {
                    return;
                }

                replace = answer == DialogResult.Yes;
            }

            // List-change events are paused during the bulk update, and a single ResetBindings
            // below makes the grid rebuild once.
            _deliveries.RaiseListChangedEvents = false;
            if (replace)
            {
                _deliveries.Clear();
            }

            foreach (Delivery delivery in imported)
            {
                _deliveries.Add(delivery);
            }

            _deliveries.RaiseListChangedEvents = true;
            // The new-row placeholder is off while the rows are rebuilt: Mono's grid otherwise takes
            // it for a row the user started and throws.
            _grid.AllowUserToAddRows = false;
            _deliveries.ResetBindings();
            _grid.AllowUserToAddRows = true;
            SetStatus($"Imported {imported.Count} deliveries from {Path.GetFileName(dialog.FileName)}.");
        }
        catch (Exception ex) when (ex is RouteValidationException or IOException or UnauthorizedAccessException)
        {
            // Events are switched back on and the grid is reset in case the failure happened after
            // they were paused.
            _deliveries.RaiseListChangedEvents = true;
            _deliveries.ResetBindings();
            _logger.LogWarning(ex, "Delivery import failed");
            MessageBox.Show(this, ex.Message, "Import failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void ExportDeliveries()
    {
        // Commits a pending cell edit before the list is written. The file is written as UTF-8
        // with a byte-order mark and replaces any existing file. Blank rows are left out by
        // CollectDeliveries. This action is reached only from the File menu.
        _grid.EndEdit();
        using SaveFileDialog dialog = new()
        {
            Title = "Export deliveries",
            Filter = "CSV files (*.csv)|*.csv",
            FileName = "deliveries.csv",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            using StreamWriter writer = new(dialog.FileName, append: false, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            _deliveryFiles.Write(writer, CollectDeliveries());
            SetStatus("Exported deliveries to " + Path.GetFileName(dialog.FileName) + ".");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, ex.Message, "Export failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // --------------------------------------------------------------- directions

    private void ExportDirections()
    {
        // The format follows the Markdown box unless the chosen name ends in .md or .txt, which
        // overrides it; any other extension keeps the box's choice. For example, with the box
        // ticked and the file named route.txt, plain text is written. The suggested name comes
        // from the result's calculation time.
        if (_lastResult is null)
        {
            return;
        }

        bool markdown = _markdownCheck.Checked;
        string defaultExtension = markdown ? "md" : "txt";
        using SaveFileDialog dialog = new()
        {
            Title = "Export driving directions",
            Filter = markdown
                ? "Markdown files (*.md)|*.md|Text files (*.txt)|*.txt"
                : "Text files (*.txt)|*.txt|Markdown files (*.md)|*.md",
            DefaultExt = defaultExtension,
            AddExtension = true,
            FileName = $"{DirectionsFileStem(_lastResult)}.{defaultExtension}",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        string extension = Path.GetExtension(dialog.FileName);
        if (extension.Equals(".md", StringComparison.OrdinalIgnoreCase))
        {
            markdown = true;
        }
        else if (extension.Equals(".txt", StringComparison.OrdinalIgnoreCase))
        {
            markdown = false;
        }

        try
        {
            // Written as UTF-8 with a byte-order mark, replacing any existing file.
            File.WriteAllText(dialog.FileName, _formatter.Format(_lastResult, markdown), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            SetStatus("Directions saved to " + Path.GetFileName(dialog.FileName) + ".");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, ex.Message, "Export failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void CopyDirections()
    {
        if (_lastResult is null)
        {
            return;
        }

        // Uses the same formatter and Markdown choice as export, so the copied text matches an
        // exported file.
        bool markdown = _markdownCheck.Checked;
        Clipboard.SetText(_formatter.Format(_lastResult, markdown));
        SetStatus(markdown ? "Directions copied to the clipboard as Markdown." : "Directions copied to the clipboard.");
    }

    private void PrintDirections()
    {
        if (_lastResult is null)
        {
            return;
        }

        // The printer service decides whether anything was printed; ReportPrintOutcome updates the
        // status only when it was.
        ReportPrintOutcome(_printer.Print(this, CreatePrintJob(_lastResult)));
    }

    private void SaveDirectionsAsPdf()
    {
        if (_lastResult is null)
        {
            return;
        }

        ReportPrintOutcome(_printer.SaveAsPdf(this, CreatePrintJob(_lastResult)));
    }

    // Confirms a finished print job in the status bar and, for a saved PDF, reports the path.
    private void ReportPrintOutcome(PrintOutcome outcome)
    {
        // A job that was not printed, for example a cancelled dialog, leaves the status bar
        // unchanged.
        if (!outcome.Printed)
        {
            return;
        }

        if (outcome.SavedFile is null)
        {
            SetStatus("Directions sent to the printer.");
            return;
        }

        SetStatus("Directions saved as PDF: " + outcome.SavedFile);
        DialogResult answer = MessageBox.Show(
            this,
            $"Directions saved to:\r\n\r\n{outcome.SavedFile}\r\n\r\nOpen the folder now?",
            "Saved as PDF",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Information);
        if (answer == DialogResult.Yes)
        {
            ShowInExplorer(outcome.SavedFile);
        }
    }

    private void ShowInExplorer(string path)
    {
        // "explorer.exe /select," must take the path with no space after the comma.
        try
        {
            // The path is quoted so any spaces stay part of one argument. A failed launch is only
            // logged.
            ProcessStartInfo startInfo = new("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true };
            Process.Start(startInfo)?.Dispose();
        }
        catch (Win32Exception ex)
        {
            _logger.LogWarning(ex, "Could not open Explorer for {Path}", path);
        }
    }

    /// <summary>
    /// The yyyyMMdd-HHmm pattern uses zero-padded 24-hour time, so file names built from it sort in
    /// calculation order.
    /// </summary>
    private static string DirectionsFileStem(RouteResult result) =>
        $"directions-{result.CalculatedAt:yyyyMMdd-HHmm}";

    private void PreviewDirections()
    {
        if (_lastResult is not null)
        {
            // Preview reports nothing afterwards, unlike print and PDF.
            _printer.ShowPreview(this, CreatePrintJob(_lastResult));
        }
    }

    /// <summary>
    /// Text, title and file stem are built the same way as for copy and export. The summary repeats
    /// the first three parts of ShowDirections' summary, leaving out the provider and the
    /// optimisation method.
    /// </summary>
    private PrintJob CreatePrintJob(RouteResult result)
    {
        bool markdown = _markdownCheck.Checked;
        int deliveryCount = result.Stops.Count(s => s.Kind == StopKind.Delivery);
        string summary =
            $"{_formatter.FormatDistance(result.TotalDistanceMeters, result.Options.Units)} · " +
            $"{_formatter.FormatDuration(result.TotalDuration)} · {deliveryCount} deliveries";

        return new PrintJob(
            _formatter.Format(result, markdown),
            markdown,
            Title: DirectionsTitle(result),
            Summary: summary,
            FileNameStem: DirectionsFileStem(result));
    }

    private string DirectionsTitle(RouteResult result)
    {
        // The g format gives the current culture's short date and short time.
        string provider = _catalog.GetRoutingProvider(result.Provider).DisplayName;
        return $"Delivery route — {provider} — {result.CalculatedAt:g}";
    }

    // ---------------------------------------------------------------- helpers

    private void OnGridDataError(object? sender, DataGridViewDataErrorEventArgs e)
    {
        // Raised when a cell's text cannot be converted to the bound property; the message is
        // written for the coordinate columns. Setting ThrowException to false suppresses the
        // grid's default error handling, and Cancel keeps the user in the cell with the bad text.
        string column = _grid.Columns[e.ColumnIndex].HeaderText;
        SetStatus($"Invalid value for {column}. Enter a number such as 43.6426, or leave it blank.");
        e.ThrowException = false;
        e.Cancel = true;
    }

    private void SetBusy(bool busy)
    {
        // While busy, route settings, deliveries and both menus are disabled, so the request
        // cannot be changed or restarted mid-run. Cancel stays enabled and keeps the normal cursor
        // while the rest of the form shows the wait cursor. The marquee progress bar is visible
        // only while busy.
        _calculateButton.Enabled = !busy;
        _cancelButton.Enabled = busy;
        _routeGroup.Enabled = !busy;
        _deliveriesGroup.Enabled = !busy;
        _progressBar.Visible = busy;
        _fileMenu.Enabled = !busy;
        _toolsMenu.Enabled = !busy;
        UseWaitCursor = busy;
        _cancelButton.UseWaitCursor = false;
    }

    private void SetStatus(string message) => _statusLabel.Text = message;

    private void ShowAbout()
    {
        // Three parts of the assembly version, with a fixed text when the assembly has no version.
        string version = typeof(MainForm).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        string text =
            $"Delivery Routing {version}\r\n\r\n" +
            "Plans delivery routes with Google Maps, Azure Maps, " +
            "MapQuest and Apple Maps.\r\n\r\n" +
            $"Logs: {AppPaths.LogDirectory}";
        MessageBox.Show(this, text, "About Delivery Routing", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    // -------------------------------------------------------------- layout

    private void InitializeComponent()
    {
        ComponentResourceManager resources = new ComponentResourceManager(typeof(MainForm));
        SuspendLayout();
        ClientSize = new Size(284, 261);
        Icon = resources.GetObject("$this.Icon") as Icon ?? throw new InvalidOperationException("MainForm icon resource is missing or invalid.");
        Name = "MainForm";
        ResumeLayout(false);
    }

    /// <summary>
    /// Runs in the constructor after InitializeComponent, and the size set here replaces the small
    /// client size from that method. Providers are listed alphabetically by display name, ignoring
    /// case in the current culture. The split container is added before the status strip and the
    /// menu, so the later-added strips dock to the edges first and the split fills what is left.
    /// </summary>
    private void BuildLayout()
    {
        SuspendLayout();
        Text = "Delivery Routing";
        AutoScaleMode = AutoScaleMode.Dpi;
        MinimumSize = new Size(1100, 700);
        Size = new Size(1440, 900);
        StartPosition = FormStartPosition.CenterScreen;
        KeyPreview = true;

        foreach (IRoutingProvider provider in _catalog.RoutingProviders.OrderBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase))
        {
            _providerCombo.Items.Add(new ProviderItem(provider.Provider, provider.DisplayName));
        }

        _unitsCombo.Items.AddRange(new object[] { DistanceUnit.Miles, DistanceUnit.Kilometers });
        // Index 0 is Miles. RestoreSettings replaces this selection on load.
        _unitsCombo.SelectedIndex = 0;
        // The picker starts 30 minutes ahead; the value is used only if the user ticks the picker.
        _departurePicker.Value = DateTime.Now.AddMinutes(30);
        _providerStatusLink.LinkClicked += (_, _) => OpenApiKeys();
        AcceptButton = null; // Enter must not start a calculation while typing a delivery.

        // The right split sits inside the main split's Panel2, giving a left column, the map on
        // the right and the directions below the map.
        _mainSplit.Panel1.Controls.Add(BuildLeftPanel());
        _rightSplit.Panel1.Controls.Add(_mapView);
        _rightSplit.Panel2.Controls.Add(BuildDirectionsPanel());
        _mainSplit.Panel2.Controls.Add(_rightSplit);

        MenuStrip menu = BuildMenu();
        StatusStrip status = new();
        status.Items.Add(_statusLabel);
        status.Items.Add(_progressBar);

        Controls.Add(_mainSplit);
        Controls.Add(status);
        Controls.Add(menu);
        MainMenuStrip = menu;
        ResumeLayout(true);
    }

    // Splitters are positioned after the form has been sized by Windows (DPI scaling,
    // persisted bounds), so they are fixed up on Load rather than in the constructor.
    private void ApplySplitterLayout()
    {
        _mainSplit.Panel1MinSize = 380;
        _mainSplit.Panel2MinSize = 400;
        // The left panel gets a third of the width, clamped between its minimum and the width less
        // the right panel's minimum. Math.Max keeps the upper bound from falling below the lower
        // one in a narrow window, which Math.Clamp would reject. For example, a width of 1400
        // gives 466, within 380 to 1000; a width of 700 gives 233, raised to 380.
        _mainSplit.SplitterDistance = Math.Clamp(
            _mainSplit.Width / 3,
            _mainSplit.Panel1MinSize,
            Math.Max(_mainSplit.Panel1MinSize, _mainSplit.Width - _mainSplit.Panel2MinSize));

        _rightSplit.Panel1MinSize = 160;
        _rightSplit.Panel2MinSize = 100;
        // The map gets 62 percent of the height. For example, a height of 600 gives 372, within
        // 160 to 500.
        _rightSplit.SplitterDistance = Math.Clamp(
            (int)(_rightSplit.Height * 0.62),
            _rightSplit.Panel1MinSize,
            Math.Max(_rightSplit.Panel1MinSize, _rightSplit.Height - _rightSplit.Panel2MinSize));
    }

    /// <summary>
    /// The print items, File and Tools are fields so that ShowDirections, ClearResults and SetBusy
    /// can enable and disable them; the other items are local. Ctrl+S here is the only way to
    /// export deliveries.
    /// </summary>
    private MenuStrip BuildMenu()
    {
        MenuStrip menu = new();

        ToolStripMenuItem importDeliveries = new("&Import Deliveries…", null, (_, _) => ImportDeliveries()) { ShortcutKeys = Keys.Control | Keys.O };
        ToolStripMenuItem exportDeliveries = new("&Export Deliveries…", null, (_, _) => ExportDeliveries()) { ShortcutKeys = Keys.Control | Keys.S };
        ToolStripMenuItem exportDirections = new("Export &Directions…", null, (_, _) => ExportDirections()) { ShortcutKeys = Keys.Control | Keys.D };
        ToolStripMenuItem pageSetup = new("Page Set&up…", null, (_, _) => _printer.ShowPageSetup(this));
        ToolStripMenuItem exit = new("E&xit", null, (_, _) => Close());
        _printMenuItem.Click += (_, _) => PrintDirections();
        _printPreviewMenuItem.Click += (_, _) => PreviewDirections();
        _savePdfMenuItem.Click += (_, _) => SaveDirectionsAsPdf();
        _fileMenu.DropDownItems.AddRange(new ToolStripItem[]
        {
            importDeliveries,
            exportDeliveries,
            new ToolStripSeparator(),
            exportDirections,
            _savePdfMenuItem,
            new ToolStripSeparator(),
            pageSetup,
            _printPreviewMenuItem,
            _printMenuItem,
            new ToolStripSeparator(),
            exit,
        });

        // F5 calls the same CalculateAsync as the button, whose guard stops a second concurrent
        // run.
        ToolStripMenuItem calculate = new("&Calculate Route", null, async (_, _) => await CalculateAsync()) { ShortcutKeys = Keys.F5 };
        ToolStripMenuItem startLocations = new("&Start Positions…", null, (_, _) => ManageStartLocations());
        ToolStripMenuItem apiKeys = new("&API Keys…", null, (_, _) => OpenApiKeys());
        _toolsMenu.DropDownItems.AddRange(new ToolStripItem[] { calculate, new ToolStripSeparator(), startLocations, apiKeys });

        ToolStripMenuItem help = new("&Help");
        help.DropDownItems.Add(new ToolStripMenuItem("&About", null, (_, _) => ShowAbout()));

        menu.Items.AddRange(new ToolStripItem[] { _fileMenu, _toolsMenu, help });
        return menu;
    }

    /// <summary>
    /// Three rows: route settings sized to their content, the deliveries group taking the remaining
    /// height, and the button row. The buttons flow right to left, so Calculate, added first, sits
    /// at the far right with Cancel to its left.
    /// </summary>
    private Control BuildLeftPanel()
    {
        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(6),
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        _routeGroup.Controls.Add(BuildRouteParameters());
        _deliveriesGroup.Controls.Add(BuildDeliveriesPanel());

        FlowLayoutPanel buttons = new() { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 4, 0, 0) };
        buttons.Controls.Add(_calculateButton);
        buttons.Controls.Add(_cancelButton);
        // Bold font derived from the form's own font.
        _calculateButton.Font = new Font(Font, FontStyle.Bold);

        layout.Controls.Add(_routeGroup, 0, 0);
        layout.Controls.Add(_deliveriesGroup, 0, 1);
        layout.Controls.Add(buttons, 0, 2);
        return layout;
    }

    /// <summary>
    /// A two-column table of captions and controls. Each AddRow call appends a row, so the rows
    /// appear in call order. The start row puts the editable combo in a stretching column, with
    /// Save and Manage at their natural width.
    /// </summary>
    private Control BuildRouteParameters()
    {
        TableLayoutPanel table = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        FlowLayoutPanel checks = Flow(_optimizeCheck, _trafficCheck);
        FlowLayoutPanel avoid = Flow(_avoidTollsCheck, _avoidHighwaysCheck, _avoidFerriesCheck);

        AddRow(table, "Map provider:", _providerCombo);
        AddRow(table, string.Empty, _providerStatusLink);
        TableLayoutPanel startRow = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            AutoSize = true,
            Margin = new Padding(0),
        };
        startRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        startRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        startRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        startRow.Controls.Add(_startCombo, 0, 0);
        startRow.Controls.Add(_saveStartButton, 1, 0);
        startRow.Controls.Add(_manageStartButton, 2, 0);
        _saveStartButton.Click += (_, _) => SaveStartLocation();
        _manageStartButton.Click += (_, _) => ManageStartLocations();
        AddRow(table, "Start position:", startRow);
        AddRow(table, string.Empty, _returnToStartCheck);
        AddRow(table, "End address:", _endAddressText);
        AddRow(table, "Options:", checks);
        AddRow(table, "Avoid:", avoid);
        AddRow(table, "Units:", _unitsCombo);
        AddRow(table, "Depart at:", _departurePicker);
        _toolTip.SetToolTip(_departurePicker, "Tick to plan for a future departure (used for traffic predictions). Leave unticked to leave now.");
        _toolTip.SetToolTip(_endAddressText, "Leave blank to finish at the last delivery.");

        return table;
    }

    /// <summary>
    /// Columns are declared by hand and bound to Delivery by property name. Fill weights of 22, 42,
    /// 20, 10 and 10 share the width, so Address gets 42 of 104 parts. No column can be sorted, so
    /// the row order is always the list order that Move Up and Move Down change and that the
    /// request takes.
    /// </summary>
    private Control BuildDeliveriesPanel()
    {
        _grid.Dock = DockStyle.Fill;
        _grid.AutoGenerateColumns = false;
        _grid.AllowUserToAddRows = true;
        _grid.AllowUserToResizeRows = false;
        // Cell selection is why RemoveSelectedDeliveries falls back to the current row.
        _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
        _grid.RowHeadersWidth = 32;
        _grid.BackgroundColor = SystemColors.Window;
        _grid.BorderStyle = BorderStyle.FixedSingle;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.Columns.Add(TextColumn("Name", "Name", 22f));
        _grid.Columns.Add(TextColumn("Address", "Address", 42f));
        _grid.Columns.Add(TextColumn("Notes", "Notes", 20f));
        _grid.Columns.Add(CoordinateColumn("Latitude", "Lat"));
        _grid.Columns.Add(CoordinateColumn("Longitude", "Lng"));
        // Set after the columns are added, so each column binds to its property instead of
        // generating new ones.
        _grid.DataSource = _deliveries;

        FlowLayoutPanel buttons = Flow(_importButton, _removeButton, _moveUpButton, _moveDownButton, _clearButton);
        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(_grid, 0, 0);
        layout.Controls.Add(buttons, 0, 1);
        _toolTip.SetToolTip(_importButton, "CSV columns: Name, Address, Notes, Latitude, Longitude (Address required).");
        return layout;
    }

    /// <summary>
    /// The top row holds the summary in a stretching first column, then Markdown, Copy and Export
    /// at their natural size. The tree spans all four columns below and takes the remaining height.
    /// </summary>
    private Control BuildDirectionsPanel()
    {
        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            RowCount = 2,
            Padding = new Padding(4),
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        _summaryLabel.Font = new Font(Font, FontStyle.Bold);
        layout.Controls.Add(_summaryLabel, 0, 0);
        layout.Controls.Add(_markdownCheck, 1, 0);
        layout.Controls.Add(_copyDirectionsButton, 2, 0);
        layout.Controls.Add(_exportDirectionsButton, 3, 0);
        layout.Controls.Add(_directionsTree, 0, 1);
        layout.SetColumnSpan(_directionsTree, 4);
        _toolTip.SetToolTip(_markdownCheck, "Copy and export directions as a Markdown (.md) document. Untick for plain text.");
        return layout;
    }

    /// <summary>
    /// RowCount++ returns the old count as the new row's index and grows the table by one, so a
    /// table that starts with no rows gets rows 0, 1, 2 and so on. Each row also gets an AutoSize
    /// style.
    /// </summary>
    private static void AddRow(TableLayoutPanel table, string label, Control control)
    {
        int row = table.RowCount++;
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Label caption = new() { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 6, 6, 3) };
        table.Controls.Add(caption, 0, row);
        table.Controls.Add(control, 1, row);
    }

    /// <summary>
    /// Wrapping lets the check boxes and buttons move to a new line when the left column is narrow.
    /// </summary>
    private static FlowLayoutPanel Flow(params Control[] controls)
    {
        FlowLayoutPanel panel = new() { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true, Margin = new Padding(0) };
        panel.Controls.AddRange(controls);
        return panel;
    }

    /// <summary>
    /// Sorting is turned off so that clicking a header cannot reorder the rows.
    /// </summary>
    private static DataGridViewTextBoxColumn TextColumn(string property, string header, float weight) => new()
    {
        DataPropertyName = property,
        HeaderText = header,
        FillWeight = weight,
        SortMode = DataGridViewColumnSortMode.NotSortable,
    };

    /// <summary>
    /// Shows up to six decimals without trailing zeros, so 43.642600 displays as 43.6426. An empty
    /// cell displays blank and is written back as null, so clearing a coordinate stores null.
    /// </summary>
    private static DataGridViewTextBoxColumn CoordinateColumn(string property, string header)
    {
        DataGridViewTextBoxColumn column = TextColumn(property, header, 10f);
        column.DefaultCellStyle.Format = "0.######";
        column.DefaultCellStyle.NullValue = string.Empty;
        column.DefaultCellStyle.DataSourceNullValue = null;
        column.ToolTipText = "Optional. When latitude and longitude are both set, the address is not geocoded.";
        return column;
    }

    /// <summary>
    /// A combo item pairing the enum value with its display name; ToString supplies the text the
    /// combo shows. As a record, two items with the same values compare equal.
    /// </summary>
    private sealed record ProviderItem(MapProvider Provider, string DisplayName)
    {
        public override string ToString() => DisplayName;
    }
}
