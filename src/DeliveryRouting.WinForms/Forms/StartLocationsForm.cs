/*
 * Shows the saved start positions for choosing one. Every add, edit, delete or default change goes
 * through the store, and the store's Changed event reloads the list while keeping the selected id.
 * Initialize must run before the dialog is shown; it records the map provider handed on to the
 * edit dialog and the id to select. Use puts the chosen id in SelectedLocationId and closes with
 * OK. The form subscribes to Changed in its constructor and unsubscribes in Dispose.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DeliveryRouting.Core.Abstractions;
using DeliveryRouting.Core.Models;
using DeliveryRouting.WinForms.Infrastructure;

namespace DeliveryRouting.WinForms.Forms;

/// <summary>
/// Lists the saved start positions to add, edit, delete, make default and choose one.
/// </summary>
public sealed class StartLocationsForm : Form
{
    private readonly ISavedLocationStore _store;
    private readonly IFormFactory _forms;
    private MapProvider _provider;

    /// <summary>
    /// With IntegralHeight off, the list fills its cell exactly instead of snapping to whole rows.
    /// </summary>
    private readonly ListBox _list = new() { Dock = DockStyle.Fill, IntegralHeight = false, BackColor = SystemColors.Window };
    private readonly Button _addButton = new() { Text = "Add…", AutoSize = true, MinimumSize = new Size(110, 0) };
    private readonly Button _editButton = new() { Text = "Edit…", AutoSize = true, MinimumSize = new Size(110, 0) };
    private readonly Button _deleteButton = new() { Text = "Delete", AutoSize = true, MinimumSize = new Size(110, 0) };
    private readonly Button _defaultButton = new() { Text = "Set as Default", AutoSize = true, MinimumSize = new Size(110, 0) };
    private readonly Button _useButton = new() { Text = "Use", AutoSize = true, MinimumSize = new Size(80, 0) };
    private readonly Button _cancelButton = new() { Text = "Cancel", AutoSize = true, MinimumSize = new Size(80, 0), DialogResult = DialogResult.Cancel };

    public StartLocationsForm(ISavedLocationStore store, IFormFactory forms)
    {
        _store = store;
        _forms = forms;
        BuildLayout();
        _list.SelectedIndexChanged += (_, _) => UpdateButtons();
        _addButton.Click += (_, _) => EditLocation(new SavedLocation());
        // The null-forgiving uses here and below rely on UpdateButtons enabling Edit, Delete, Set
        // as Default and Use only while an item is selected.
        _editButton.Click += (_, _) => EditLocation(SelectedLocation()!);
        _deleteButton.Click += (_, _) => DeleteSelected();
        // There is no reload here: SetDefault raises Changed, which redraws the list with the new
        // default mark.
        _defaultButton.Click += (_, _) => _store.SetDefault(SelectedLocation()!.Id);
        _useButton.Click += (_, _) => UseSelected();
        _store.Changed += OnStoreChanged;
    }

    /// <summary>
    /// The location chosen with Use. Before that, the id passed to Initialize.
    /// </summary>
    public string? SelectedLocationId { get; private set; }

    /// <summary>
    /// Lists the stored locations with the given one selected. Add and Edit locate through the
    /// given provider.
    /// </summary>
    public void Initialize(MapProvider provider, string? selectedId)
    {
        _provider = provider;
        SelectedLocationId = selectedId;
        Reload(selectedId);
    }

    /// <summary>
    /// The store is injected and outlives this form. Unsubscribing drops its reference to the
    /// form.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _store.Changed -= OnStoreChanged;
        }

        base.Dispose(disposing);
    }

    private void OnStoreChanged(object? sender, EventArgs e)
    {
        if (InvokeRequired)
        {
            // Changed may come from another thread. BeginInvoke re-runs the handler on the UI
            // thread without blocking the caller.
            BeginInvoke(() => OnStoreChanged(sender, e));
            return;
        }

        // Reselects the current item by id, since Reload replaces every list item with a new
        // wrapper.
        Reload(SelectedLocation()?.Id);
    }

    private SavedLocation? SelectedLocation() => (_list.SelectedItem as LocationItem)?.Location;

    private void Reload(string? selectId)
    {
        IReadOnlyList<SavedLocation> locations = _store.GetAll();
        _list.BeginUpdate();
        _list.Items.Clear();
        // The cast to object is needed because AddRange takes object[].
        _list.Items.AddRange(locations.Select(l => new LocationItem(l)).Cast<object>().ToArray());
        _list.EndUpdate();
        // FindIndex gives -1 for a null or missing id, and SelectedIndex -1 clears the selection.
        // For example, after the selected location is deleted, nothing stays selected.
        _list.SelectedIndex = locations.ToList().FindIndex(l => l.Id == selectId);
        // Called directly because clearing the items may already have left the index at -1, in
        // which case setting it again raises no SelectedIndexChanged.
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        SavedLocation? selected = SelectedLocation();
        _editButton.Enabled = selected is not null;
        _deleteButton.Enabled = selected is not null;
        // Disabled both when nothing is selected and when the selection is already the default.
        _defaultButton.Enabled = selected is { IsDefault: false };
        _useButton.Enabled = selected is not null;
    }

    private void EditLocation(SavedLocation location)
    {
        using StartLocationEditForm edit = _forms.Create<StartLocationEditForm>();
        // Add passes a new location and Edit the selected one; the edit dialog works on its own
        // copy.
        edit.Initialize(location, _provider);
        // Owned by this form, so the edit dialog centres over it.
        if (edit.ShowDialog(this) == DialogResult.OK)
        {
            // The store's Changed already reloaded the list; this selects the saved location.
            Reload(edit.SavedLocation.Id);
        }
    }

    private void DeleteSelected()
    {
        SavedLocation location = SelectedLocation()!;
        DialogResult answer = MessageBox.Show(
            this,
            $"Delete the start position \"{location.DisplayText}\"?",
            "Delete start position",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);
        if (answer == DialogResult.Yes)
        {
            // The list updates through the store's Changed event, not here.
            _store.Delete(location.Id);
        }
    }

    private void UseSelected()
    {
        // Stays at the id from Initialize when the user cancels instead.
        SelectedLocationId = SelectedLocation()!.Id;
        DialogResult = DialogResult.OK;
    }

    private void BuildLayout()
    {
        SuspendLayout();
        Text = "Start Positions";
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(600, 340);
        MinimumSize = new Size(480, 280);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        // Enter chooses the selected location, and Escape cancels.
        AcceptButton = _useButton;
        CancelButton = _cancelButton;

        // Top-down flow without wrapping keeps the four action buttons in one column.
        FlowLayoutPanel actions = new() { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0) };
        actions.Controls.AddRange(new Control[] { _addButton, _editButton, _deleteButton, _defaultButton });

        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Padding = new Padding(8),
        };
        // The list takes all spare width; the action column takes only what its buttons need.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.Controls.Add(_list, 0, 0);
        layout.Controls.Add(actions, 1, 0);

        // Right-to-left flow puts the first-added Cancel button at the far right, with Use to its
        // left.
        FlowLayoutPanel buttons = new() { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
        buttons.Controls.Add(_cancelButton);
        buttons.Controls.Add(_useButton);

        Controls.Add(layout);
        Controls.Add(buttons);
        ResumeLayout(true);
    }

    /// <summary>
    /// Shows a location by its DisplayText, with the default one marked.
    /// </summary>
    private sealed record LocationItem(SavedLocation Location)
    {
        /// <summary>
        /// Two spaces separate the name from the default mark.
        /// </summary>
        public override string ToString() =>
            Location.IsDefault ? Location.DisplayText + "  (default)" : Location.DisplayText;
    }
}
