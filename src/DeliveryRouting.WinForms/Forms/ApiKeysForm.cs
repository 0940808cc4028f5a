using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DeliveryRouting.Core.Abstractions;
using DeliveryRouting.Core.Models;

namespace DeliveryRouting.WinForms.Forms;

/// <summary>
/// Enters, changes and clears the credentials of every provider, one tab per provider.
/// </summary>
public sealed class ApiKeysForm : Form
{
    private readonly ICredentialStore _credentials;
    private readonly IMapProviderCatalog _catalog;
    private readonly List<CredentialField> _fields = new();

    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
    private readonly Button _okButton = new() { Text = "OK", AutoSize = true, MinimumSize = new Size(80, 0) };
    private readonly Button _cancelButton = new() { Text = "Cancel", AutoSize = true, MinimumSize = new Size(80, 0), DialogResult = DialogResult.Cancel };

    public ApiKeysForm(ICredentialStore credentials, IMapProviderCatalog catalog)
    {
        _credentials = credentials;
        _catalog = catalog;
        BuildLayout();
        _okButton.Click += (_, _) => SaveChanges();
    }

    /// <summary>
    /// Brings the tab of the given provider to the front.
    /// </summary>
    public void SelectProvider(MapProvider provider)
    {
        TabPage? page = _tabs.TabPages.Cast<TabPage>().FirstOrDefault(p => Equals(p.Tag, provider));
        if (page is not null)
        {
            _tabs.SelectedTab = page;
        }
    }

    /// <summary>
    /// Only values the user changed are written, so a key that comes from configuration is not
    /// copied into the store. A blank value clears the stored one.
    /// </summary>
    private void SaveChanges()
    {
        foreach (CredentialField field in _fields.Where(f => f.Box.Text.Trim() != f.Loaded.Trim()))
        {
            _credentials.Set(field.Name, field.Box.Text);
        }

        DialogResult = DialogResult.OK;
    }

    private void BuildLayout()
    {
        SuspendLayout();
        Text = "API Keys";
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(560, 360);
        MinimumSize = new Size(480, 320);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        AcceptButton = _okButton;
        CancelButton = _cancelButton;

        // Names are grouped by the provider prefix before the colon, in the order All lists them.
        foreach (IGrouping<string, string> group in CredentialNames.All.GroupBy(n => n.Substring(0, n.IndexOf(':'))))
        {
            _tabs.TabPages.Add(BuildProviderPage(group.Key, group));
        }

        // Right-to-left flow puts the first-added Cancel button at the far right, with OK to its
        // left.
        FlowLayoutPanel buttons = new() { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
        buttons.Controls.Add(_cancelButton);
        buttons.Controls.Add(_okButton);

        Controls.Add(_tabs);
        Controls.Add(buttons);
        ResumeLayout(true);
    }

    private TabPage BuildProviderPage(string prefix, IEnumerable<string> names)
    {
        MapProvider? provider = Enum.TryParse(prefix, out MapProvider parsed) ? parsed : null;
        TabPage page = new(provider is { } known ? _catalog.GetRoutingProvider(known).DisplayName : prefix)
        {
            Tag = provider,
            Padding = new Padding(8),
        };
        TableLayoutPanel table = new() { Dock = DockStyle.Fill, ColumnCount = 2 };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        foreach (string name in names)
        {
            // The PEM private key spans several lines and takes the rest of the page. WinForms
            // cannot mask multi-line text, so only the single-line secrets are masked.
            bool multiline = name == CredentialNames.ApplePrivateKey;
            TextBox box = new()
            {
                Dock = DockStyle.Fill,
                Multiline = multiline,
                AcceptsReturn = multiline,
                ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None,
                UseSystemPasswordChar = !multiline && name is not (CredentialNames.AppleTeamId or CredentialNames.AppleKeyId),
            };
            if (multiline)
            {
                box.Font = new Font(FontFamily.GenericMonospace, Font.Size);
                box.Lines = (_credentials.Get(name) ?? string.Empty).Replace("\r\n", "\n").Split('\n');
            }
            else
            {
                box.Text = _credentials.Get(name) ?? string.Empty;
            }

            _fields.Add(new CredentialField(name, box, box.Text));
            int row = table.RowCount++;
            table.RowStyles.Add(multiline ? new RowStyle(SizeType.Percent, 100f) : new RowStyle(SizeType.AutoSize));
            Label caption = new() { Text = Caption(name), AutoSize = true, Anchor = AnchorStyles.Left | AnchorStyles.Top, Margin = new Padding(3, 6, 6, 3) };
            table.Controls.Add(caption, 0, row);
            table.Controls.Add(box, 1, row);
        }

        page.Controls.Add(table);
        return page;
    }

    private static string Caption(string name) => name switch
    {
        CredentialNames.GoogleApiKey => "API key:",
        CredentialNames.GoogleMapsJsApiKey => "Maps JavaScript API key:",
        CredentialNames.AzureMapsKey => "Subscription key:",
        CredentialNames.MapQuestApiKey => "API key:",
        CredentialNames.AppleTeamId => "Team ID:",
        CredentialNames.AppleKeyId => "Key ID:",
        CredentialNames.ApplePrivateKey => "Private key (.p8):",
        _ => name.Substring(name.IndexOf(':') + 1) + ":",
    };

    /// <summary>
    /// A text box and the text it was loaded with, so OK can tell which values changed.
    /// </summary>
    private sealed record CredentialField(string Name, TextBox Box, string Loaded);
}
