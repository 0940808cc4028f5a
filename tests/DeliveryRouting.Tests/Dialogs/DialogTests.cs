using System.Diagnostics;
using System.Net;
using System.Text;
using System.Windows.Forms;
using DeliveryRouting.Core;
using DeliveryRouting.Core.Abstractions;
using DeliveryRouting.Core.Models;
using DeliveryRouting.Core.Services;
using DeliveryRouting.Providers;
using DeliveryRouting.WinForms.Forms;
using DeliveryRouting.WinForms.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DeliveryRouting.Tests.Dialogs;

/// <summary>
/// Drives the three dialogs as a user would, with the real credential and location stores on
/// temporary files and the real Azure Maps adapter answered by a test handler.
/// </summary>
public sealed class DialogTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "dialogs-" + Guid.NewGuid().ToString("N"));
    private readonly SynchronizationContext? _previousContext = SynchronizationContext.Current;
    private readonly ServiceProvider _services;
    private readonly List<HttpRequestMessage> _requests = new();
    private string _geocodeAnswer = """{"type":"FeatureCollection","features":[]}""";

    public DialogTests()
    {
        // Async handlers of the dialogs resume here, through the messages pumped below.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        IConfiguration configuration = new ConfigurationBuilder().Build();
        ServiceCollection services = new();
        services.AddLogging();
        services.AddSingleton(configuration);
        services.Configure<AppOptions>(o => o.Language = "fr-CA");
        services.AddDeliveryRoutingCore();
        services.AddMapProviders();
        services.AddHttpClient("AzureMaps").ConfigurePrimaryHttpMessageHandler(() => new AnswerHandler(this));
        services.AddSingleton<ICredentialStore>(_ => NewCredentialStore());
        services.AddSingleton<ISavedLocationStore>(_ => new JsonSavedLocationStore(
            Path.Combine(_folder, "start-positions.json"), NullLogger<JsonSavedLocationStore>.Instance));
        services.AddSingleton<IFormFactory, FormFactory>();
        services.AddTransient<ApiKeysForm>();
        services.AddTransient<StartLocationsForm>();
        services.AddTransient<StartLocationEditForm>();
        _services = services.BuildServiceProvider();
    }

    private ICredentialStore Credentials => _services.GetRequiredService<ICredentialStore>();

    private ISavedLocationStore Locations => _services.GetRequiredService<ISavedLocationStore>();

    public void Dispose()
    {
        _services.Dispose();
        SynchronizationContext.SetSynchronizationContext(_previousContext);
        if (Directory.Exists(_folder))
        {
            Directory.Delete(_folder, recursive: true);
        }
    }

    [Fact]
    public void ApiKeys_OkStoresEncryptedChangesAndClearsBlankedKeys()
    {
        Credentials.Set(CredentialNames.AzureMapsKey, "azure-old");
        Credentials.Set(CredentialNames.GoogleApiKey, "google-kept");

        using ApiKeysForm form = _services.GetRequiredService<IFormFactory>().Create<ApiKeysForm>();
        form.SelectProvider(MapProvider.MapQuest);
        form.Show();
        TabControl tabs = Descendants(form).OfType<TabControl>().Single();
        Assert.Equal("MapQuest", tabs.SelectedTab.Text);
        Assert.Equal(new[] { "Google Maps", "Azure Maps", "MapQuest", "Apple Maps" }, tabs.TabPages.Cast<TabPage>().Select(p => p.Text));
        Field(tabs.SelectedTab, "API key:").Text = "  mq-new ";

        tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().Single(p => p.Text == "Azure Maps");
        TextBox azure = Field(tabs.SelectedTab, "Subscription key:");
        Assert.Equal("azure-old", azure.Text);
        Assert.True(azure.UseSystemPasswordChar);
        azure.Text = "";

        tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().Single(p => p.Text == "Apple Maps");
        TextBox privateKey = Field(tabs.SelectedTab, "Private key (.p8):");
        Assert.True(privateKey.Multiline);
        privateKey.Text = "-----BEGIN PRIVATE KEY-----\r\nMIGT\r\n-----END PRIVATE KEY-----";
        Field(tabs.SelectedTab, "Team ID:").Text = "TEAM123";
        Button(form, "OK").PerformClick();

        Assert.Equal(DialogResult.OK, form.DialogResult);
        // A second store reads the same file back, as the next start of the program does.
        ICredentialStore reread = NewCredentialStore();
        Assert.Equal("mq-new", reread.Get(CredentialNames.MapQuestApiKey));
        Assert.Null(reread.Get(CredentialNames.AzureMapsKey));
        Assert.Equal("google-kept", reread.Get(CredentialNames.GoogleApiKey));
        Assert.Equal("TEAM123", reread.Get(CredentialNames.AppleTeamId));
        Assert.Contains("MIGT", reread.Get(CredentialNames.ApplePrivateKey));
        Assert.DoesNotContain("mq-new", File.ReadAllText(Path.Combine(_folder, "credentials.dat"), Encoding.UTF8));
    }

    [Fact]
    public void ApiKeys_CancelStoresNothing()
    {
        using ApiKeysForm form = _services.GetRequiredService<IFormFactory>().Create<ApiKeysForm>();
        form.SelectProvider(MapProvider.Google);
        form.Show();
        Field(form, "Maps JavaScript API key:").Text = "typed";
        Button(form, "Cancel").PerformClick();

        Assert.Null(NewCredentialStore().Get(CredentialNames.GoogleMapsJsApiKey));
        Assert.False(File.Exists(Path.Combine(_folder, "credentials.dat")));
    }

    [Fact]
    public void StartPositions_AddLocatedThroughProvider_SetDefault_AndUse()
    {
        Credentials.Set(CredentialNames.AzureMapsKey, "azure-key");
        _geocodeAnswer = """{"type":"FeatureCollection","features":[{"geometry":{"type":"Point","coordinates":[-79.3871,43.6426]}}]}""";
        Locations.Save(new SavedLocation { Name = "Warehouse", Address = "1 Yonge St" });

        using StartLocationsForm form = _services.GetRequiredService<IFormFactory>().Create<StartLocationsForm>();
        form.Initialize(MapProvider.AzureMaps, null);
        form.Show();
        // Add… opens the edit dialog modally; it is filled in once its own message loop runs.
        Exception? failure = null;
        form.BeginInvoke(new Action(() =>
        {
            StartLocationEditForm edit = Application.OpenForms.OfType<StartLocationEditForm>().Single();
            try
            {
                Field(edit, "Name:").Text = "Depot";
                Field(edit, "Address:").Text = "290 Bremner Blvd";
                Button(edit, "Locate").PerformClick();
                TextBox latitude = Field(edit, "Latitude:");
                Pump(() => latitude.Text.Length > 0);
                Assert.Equal("43.6426", latitude.Text);
                Assert.Equal("-79.3871", Field(edit, "Longitude:").Text);
                Button(edit, "OK").PerformClick();
            }
            catch (Exception ex)
            {
                failure = ex;
                edit.Close();
            }
        }));
        Button(form, "Add…").PerformClick();
        Assert.Null(failure);

        ListBox list = Descendants(form).OfType<ListBox>().Single();
        Assert.Equal("Depot — 290 Bremner Blvd", list.SelectedItem?.ToString());
        Assert.Equal("fr-CA", _requests.Single().Headers.GetValues("Accept-Language").Single());
        Assert.Equal("azure-key", _requests.Single().Headers.GetValues("subscription-key").Single());

        Button(form, "Set as Default").PerformClick();
        Assert.Equal(
            new[] { "Depot — 290 Bremner Blvd  (default)", "Warehouse — 1 Yonge St" },
            list.Items.Cast<object>().Select(i => i.ToString()));
        Button(form, "Use").PerformClick();

        Assert.Equal(DialogResult.OK, form.DialogResult);
        SavedLocation chosen = Locations.Find(form.SelectedLocationId!)!;
        Assert.Equal(Locations.GetDefault()!.Id, chosen.Id);
        Assert.Equal(new GeoPoint(43.6426, -79.3871), chosen.Location);
    }

    [Fact]
    public void StartPositionEdit_ShowsRefusalsAndStaysOpenWithInput()
    {
        Locations.Save(new SavedLocation { Name = "Depot", Address = "290 Bremner Blvd" });
        using StartLocationEditForm edit = _services.GetRequiredService<IFormFactory>().Create<StartLocationEditForm>();
        edit.Initialize(new SavedLocation { Address = "Nowhere Lane" }, MapProvider.AzureMaps);
        edit.Show();
        Label message = Descendants(edit).OfType<Label>().Single(l => l.ForeColor == System.Drawing.Color.Firebrick);

        // No Azure Maps key is stored, so the geocoder refuses before any request.
        Button(edit, "Locate").PerformClick();
        Pump(() => message.Text.Length > 0);
        Assert.Contains("not configured", message.Text);

        Credentials.Set(CredentialNames.AzureMapsKey, "azure-key");
        Button(edit, "Locate").PerformClick();
        Pump(() => message.Text == "Address not found.");

        Field(edit, "Name:").Text = " depot";
        Field(edit, "Latitude:").Text = "43.6";
        Field(edit, "Longitude:").Text = "west";
        Button(edit, "OK").PerformClick();
        Assert.Equal("Longitude must be a number, for example 43.6426.", message.Text);

        Field(edit, "Longitude:").Text = "-79.4";
        Button(edit, "OK").PerformClick();
        Assert.Equal("A start position named \"depot\" already exists.", message.Text);

        Assert.True(edit.Visible);
        Assert.Equal(DialogResult.None, edit.DialogResult);
        Assert.Equal("Nowhere Lane", Field(edit, "Address:").Text);
        Assert.Single(Locations.GetAll());
    }

    private ICredentialStore NewCredentialStore() => new ProtectedCredentialStore(
        _services.GetRequiredService<IConfiguration>(),
        NullLogger<ProtectedCredentialStore>.Instance,
        Path.Combine(_folder, "credentials.dat"));

    private static void Pump(Func<bool> done)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20), "The dialog did not finish in time.");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    private static IEnumerable<Control> Descendants(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));

    private static Button Button(Control root, string text) =>
        Descendants(root).OfType<Button>().Single(b => b.Text == text);

    /// <summary>
    /// The text box on the same row as the caption, as a user finds it.
    /// </summary>
    private static TextBox Field(Control root, string caption)
    {
        Label label = Descendants(root).OfType<Label>().Single(l => l.Text == caption);
        TableLayoutPanel table = (TableLayoutPanel)label.Parent;
        Control cell = table.GetControlFromPosition(1, table.GetRow(label));
        return cell as TextBox ?? Descendants(cell).OfType<TextBox>().First();
    }

    private sealed class AnswerHandler(DialogTests test) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            test._requests.Add(request);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(test._geocodeAnswer, Encoding.UTF8, "application/json"),
            });
        }
    }
}
