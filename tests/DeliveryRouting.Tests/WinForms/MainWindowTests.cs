/*
 * Starts the real WinForms program twice on this thread. The first start checks the first-run
 * flow, and the second checks that settings saved on close come back. A separate test checks that
 * JsonUserSettingsStore recovers from a corrupt settings file. Windows open through Show, which
 * pumps the message loop for a fixed time, while an Application.Idle handler closes the API keys
 * dialog whenever it is visible.
 */
using System.Windows.Forms;
using DeliveryRouting.Core.Models;
using DeliveryRouting.WinForms;
using DeliveryRouting.WinForms.Forms;
using DeliveryRouting.WinForms.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace DeliveryRouting.Tests.WinForms;

/// <summary>
/// The program's start and its settings file. These use AppPaths' real per-user folder, which the
/// test command points at a fresh folder, so they share one class and never run side by side.
/// </summary>
[Collection("MainWindow")]
public sealed class MainWindowTests
{
    [Fact]
    public void Start_ShowsMainWindow_OpensApiKeysOnFirstRun_AndRestoresSavedSettings()
    {
        AppPaths.EnsureCreated();
        // Deleting both files makes this start look like a first run with no credentials.
        File.Delete(AppPaths.SettingsFile);
        File.Delete(AppPaths.CredentialsFile);
        SynchronizationContext? previous = SynchronizationContext.Current;
        // A WinForms context lets awaited work in the forms resume on this thread while DoEvents
        // pumps messages. The previous context is restored in finally.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        int apiKeysShown = 0;
        EventHandler closeApiKeys = (_, _) =>
        {
            // ToList copies the matches first because closing a form changes Application.OpenForms
            // during the loop.
            foreach (ApiKeysForm dialog in Application.OpenForms.OfType<ApiKeysForm>().Where(d => d.Owner is MainForm && d.Visible).ToList())
            {
                apiKeysShown++;
                dialog.Close();
            }
        };
        Application.Idle += closeApiKeys;
        try
        {
            using IHost host = Program.BuildHost([]);
            using (MainForm first = Show(host))
            {
                Assert.Equal(1, apiKeysShown);
                Assert.Equal(["Apple Maps", "Azure Maps", "Google Maps", "MapQuest"],
                    ProviderCombo(first).Items.Cast<object>().Select(i => i.ToString()));
                Assert.Equal("Google Maps", ProviderCombo(first).Text);
                // With no Google key the main window offers a link to enter one, and the last
                // rendered page says the key is missing.
                Assert.Equal("Google Maps needs credentials. Enter API key…", Controls(first).OfType<LinkLabel>().Single().Text);
                Assert.Contains("No Google Maps API key",
                    File.ReadAllText(Path.Combine(AppPaths.WebViewDataDirectory, "last-document.html")));
                first.Close();
            }

            // The settings stored by the first run already name Google.
            IUserSettingsStore store = host.Services.GetRequiredService<IUserSettingsStore>();
            UserSettings saved = store.Load();
            Assert.Equal("Google", saved.Provider);
            saved.Provider = "MapQuest";
            saved.Units = DistanceUnit.Miles;
            saved.Deliveries = [new Delivery { Name = "Ann", Address = "200 Bay St" }];
            store.Save(saved);

            using (MainForm second = Show(host))
            {
                // The count stays at 1, so the second start, now with a settings file, adds no
                // dialog.
                Assert.Equal(1, apiKeysShown);
                Assert.Equal("MapQuest", ProviderCombo(second).Text);
                DataGridView grid = Controls(second).OfType<DataGridView>().Single();
                // Cell 1 holds the address, and the grid ends with the editable new row.
                Assert.Equal("200 Bay St", grid.Rows[0].Cells[1].Value);
                Assert.True(grid.Rows[1].IsNewRow);
                second.Close();
            }

            UserSettings again = store.Load();
            // Closing the second window kept the Miles units and the delivery saved before it
            // opened.
            Assert.Equal((DistanceUnit?)DistanceUnit.Miles, again.Units);
            Assert.Equal("Ann", again.Deliveries.Single().Name);
        }
        finally
        {
            Application.Idle -= closeApiKeys;
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    [Fact]
    public void SettingsStore_UnreadableFileGivesDefaults_ThenSaveReplacesIt()
    {
        JsonUserSettingsStore store = new(Microsoft.Extensions.Logging.Abstractions.NullLogger<JsonUserSettingsStore>.Instance);
        AppPaths.EnsureCreated();
        // Truncated JSON that cannot parse.
        File.WriteAllText(AppPaths.SettingsFile, "{ \"Provider\": ");

        UserSettings defaults = store.Load();
        Assert.Null(defaults.Provider);
        Assert.True(defaults.ReturnToStart);

        store.Save(new UserSettings { Provider = "AzureMaps", EndAddress = "1 King St", ReturnToStart = false, AvoidFerries = true, DirectionsAsMarkdown = false });
        UserSettings loaded = store.Load();
        Assert.Equal(("AzureMaps", "1 King St", false, true, false),
            (loaded.Provider, loaded.EndAddress, loaded.ReturnToStart, loaded.AvoidFerries, loaded.DirectionsAsMarkdown));
        // Save leaves no .tmp file beside the settings file.
        Assert.False(File.Exists(AppPaths.SettingsFile + ".tmp"));
    }

    private static MainForm Show(IHost host)
    {
        MainForm form = host.Services.GetRequiredService<MainForm>();
        form.Show();
        // OnShown, and the first-run dialog it opens, come through the message loop.
        DateTime until = DateTime.UtcNow.AddSeconds(3);
        // Always waits the full 3 seconds instead of stopping at a condition.
        while (DateTime.UtcNow < until)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }

        return form;
    }

    /// <summary>
    /// The provider combo is found as the first ComboBox with exactly four items.
    /// </summary>
    private static ComboBox ProviderCombo(Form form) =>
        Controls(form).OfType<ComboBox>().First(c => c.Items.Count == 4);

    /// <summary>
    /// Depth-first list of every descendant control, each parent before its children.
    /// </summary>
    private static IEnumerable<Control> Controls(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));
}
