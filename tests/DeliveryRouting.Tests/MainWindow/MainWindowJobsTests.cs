using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using DeliveryRouting.Core.Models;
using DeliveryRouting.WinForms;
using DeliveryRouting.WinForms.Forms;
using DeliveryRouting.WinForms.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace DeliveryRouting.Tests.MainWindow;

/// <summary>The main-window tests share AppPaths' per-user files and the open-forms list, so they run alone.</summary>
[CollectionDefinition("MainWindow", DisableParallelization = true)]
public sealed class MainWindowCollection;

/// <summary>
/// The main window's jobs, driven through its controls and shortcut keys as the program builds it.
/// MapQuest's web API is answered by a loopback listener that Providers:Endpoint points at; message
/// boxes and file dialogs are answered from a timer in the order queued.
/// </summary>
[Collection("MainWindow")]
public sealed class MainWindowJobsTests
{
    /// <summary>
    /// Each queued answer goes to the next dialog the timer finds, so answers must be queued in the
    /// order the dialogs will open.
    /// </summary>
    private readonly Queue<Action<Form>> _answers = new();
    private readonly List<string> _boxes = [];
    private readonly List<string> _paths = [];
    /// <summary>
    /// A dialog is answered only once. Add returns false for a form already seen, so a box still
    /// open on a later tick is not answered again.
    /// </summary>
    private readonly HashSet<Form> _answered = [];
    private MainForm _form = null!;

    [Fact]
    public void Grid_TypesRow_RefusesBadNumber_RemovesMovesAndClearsAfterConfirming() => Run(() =>
    {
        DataGridView grid = All().OfType<DataGridView>().Single();
        // Typing into the new row adds a fourth delivery at index 3, after the three saved ones.
        Assert.True(Type(grid, grid.NewRowIndex, 0, "Dan"));
        Assert.True(Type(grid, 3, 1, "1 Yonge St"));
        Assert.True(Type(grid, 3, 3, "43.642"));
        // EndEdit refuses the non-number, so Type returns false and the status explains why.
        Assert.False(Type(grid, 3, 4, "west"));
        Assert.Equal("Invalid value for Lng. Enter a number such as 43.6426, or leave it blank.", Status());
        // Dropping the refused text leaves the longitude blank, while the latitude typed before it
        // stays.
        grid.CancelEdit();
        Assert.Equal(("1 Yonge St", (double?)43.642, (double?)null), (Items(grid)[3].Address, Items(grid)[3].Latitude, Items(grid)[3].Longitude));

        // With Alice current, two Move Downs give Bob, Cara, Alice, Dan. Move Up then gives Bob,
        // Alice, Cara, Dan, and Remove takes Alice out.
        grid.CurrentCell = grid.Rows[0].Cells[1];
        Click("Move Down");
        Click("Move Down");
        Assert.Equal(["Bob", "Cara", "Alice", "Dan"], Names(grid));
        Click("Move Up");
        Click("Remove");
        Assert.Equal(["Bob", "Cara", "Dan"], Names(grid));

        // The answer is queued before the click because the confirmation is modal: Click returns
        // only after the timer has pressed the button.
        Press("No");
        Click("Clear");
        Assert.Equal(3, Names(grid).Count);
        Press("Yes");
        Click("Clear");
        // Both confirmations were shown; only the second one, answered Yes, emptied the list.
        Assert.Equal(["Clear deliveries", "Clear deliveries"], _boxes);
        Assert.Empty(Names(grid));
    });

    [Fact]
    public void Import_ReplacesOrAppends_RefusedFileKeepsList_AndExportImportsBack() => Run(() =>
    {
        DataGridView grid = All().OfType<DataGridView>().Single();
        // Fay has blank coordinates, which import as nulls.
        string good = TempFile(".csv", "Name,Address,Notes,Latitude,Longitude\nEve,1 Bay St,Ring,43.64,-79.38\nFay,2 Bay St,,,\n");
        string bad = TempFile(".csv", "Name,Address,Notes,Latitude,Longitude\nGus,3 Bay St,,north,\n");
        string exported = TempFile(".csv", null);

        // The file dialog opens first and the replace-or-append question second, so the answers
        // are queued in that order.
        FileName(good, "Open");
        // Yes replaces the three saved deliveries; No, below, appends to them.
        Press("Yes");
        Click("Import CSV…");
        Assert.Equal(["Eve", "Fay"], Names(grid));
        FileName(good, "Open");
        Press("No");
        Key(Keys.Control | Keys.O);
        Assert.Equal(["Eve", "Fay", "Eve", "Fay"], Names(grid));
        Assert.Equal("Imported 2 deliveries from " + Path.GetFileName(good) + ".", Status());

        // "north" is not a number, so the whole file is refused before the replace-or-append
        // question is asked.
        FileName(bad, "Open");
        Press("OK");
        Click("Import CSV…");
        // File dialogs are not listed because FileName removes their titles.
        Assert.Equal(["Import deliveries", "Import deliveries", "Import failed"], _boxes);
        Assert.Equal(4, Names(grid).Count);

        // Ctrl+S exports to this path, then the list is cleared and the file imported back.
        FileName(exported, "Save");
        Key(Keys.Control | Keys.S);
        Press("Yes");
        Click("Clear");
        FileName(exported, "Open");
        Click("Import CSV…");
        Assert.Equal(["Eve", "Fay", "Eve", "Fay"], Names(grid));
        // Index 2 is the second Eve. Her notes and both coordinates survive the export and the
        // import.
        Assert.Equal(("1 Bay St", "Ring", (double?)43.64, (double?)-79.38), (Items(grid)[2].Address, Items(grid)[2].Notes, Items(grid)[2].Latitude, Items(grid)[2].Longitude));
        // Every queued answer was used, so each expected dialog actually appeared.
        Assert.Empty(_answers);
    });

    [Fact]
    public void Calculate_ShowsRouteAndMap_CopiesAndExports_AndProviderSwitchClearsIt() => Run(() =>
    {
        Key(Keys.F5);
        // The calculation runs asynchronously, so the messages are pumped until the status reports
        // it.
        Pump(() => Status().StartsWith("Route calculated", StringComparison.Ordinal));
        Assert.Equal("Route calculated with MapQuest: 4.0 km, 4 min driving.", Status());
        // All stops go to MapQuest in one request.
        Assert.Equal(["/directions/v2/optimizedroute"], _paths);
        // Start, three deliveries and the return make five locations, so there are four 1 km, 60 s
        // legs: 4.0 km and 4 min.
        Assert.Equal("4.0 km · 4 min · 3 deliveries · MapQuest · order optimised (MapQuest waypoint optimisation)", Text<Label>("4.0 km"));
        TreeView tree = All().OfType<TreeView>().Single();
        // The fake reverses the middle stops (sequence 0, 3, 2, 1, 4), so Cara comes first and
        // Alice last.
        Assert.Equal(["1. Start → Cara    1.0 km · 1 min", "2. Cara → Bob    1.0 km · 1 min", "3. Bob → Alice    1.0 km · 1 min", "4. Alice → Return to start    1.0 km · 1 min"],
            tree.Nodes.Cast<TreeNode>().Select(n => n.Text));
        // The third leg ends at Alice, so her notes appear under it, after the listener's "Drive
        // to stop 3".
        Assert.Equal(["Drive to stop 3  (1.0 km)", "Delivery notes: Side door"], tree.Nodes[2].Nodes.Cast<TreeNode>().Select(n => n.Text));
        string page = File.ReadAllText(Path.Combine(AppPaths.WebViewDataDirectory, "last-document.html"));
        Assert.Contains("MapQuest route", page);
        Assert.Contains("Cara", page);

        Click("Copy");
        Assert.Equal("Directions copied to the clipboard as Markdown.", Status());
        Assert.StartsWith("# Delivery route — ", Clipboard.GetText());
        // Unticking Markdown makes Copy produce plain text.
        All().OfType<CheckBox>().Single(c => c.Text == "Markdown").Checked = false;
        Click("Copy");
        Assert.StartsWith("Delivery route — ", Clipboard.GetText());

        // The extension typed in the dialog chooses Markdown over the unticked box.
        string file = TempFile(".md", null);
        FileName(file, "Save");
        Key(Keys.Control | Keys.D);
        Assert.StartsWith("# Delivery route — ", File.ReadAllText(file));

        // The provider list is the only combo box with four entries.
        ComboBox providers = All().OfType<ComboBox>().First(c => c.Items.Count == 4);
        providers.SelectedIndex = providers.FindStringExact("Apple Maps");
        // The pump waits the full 300 ms, because the provider switch has no single event to wait
        // for.
        Pump(() => false, 300);
        Assert.Equal("No route calculated.", Text<Label>("No route"));
        Assert.Equal("Map provider changed — click Calculate Route to plan with the new provider.", Status());
        // Apple has no credentials because Run deleted the credentials file.
        Assert.Equal("Apple Maps needs credentials. Enter API key…", All().OfType<LinkLabel>().Single().Text);
        // Only Tolls stays available; Apple cannot avoid highways or ferries.
        Assert.Equal([true, false, false], new[] { "Tolls", "Highways", "Ferries" }.Select(t => All().OfType<CheckBox>().Single(c => c.Text == t).Enabled));
        Assert.False(All().OfType<Button>().Single(b => b.Text == "Copy").Enabled);
    });

    [Fact]
    public void Calculate_ReportsMissingKey_MissingAddress_AndUnknownAddress() => Run(() =>
    {
        DataGridView grid = All().OfType<DataGridView>().Single();
        // Bob has no coordinates either, so emptying his address makes him unroutable.
        Type(grid, 1, 1, "");
        Press("OK");
        Click("Calculate Route");
        Pump(() => _boxes.Count == 1);
        Assert.Equal("Delivery 2 (Bob) has no address or valid location.", Status());

        // An address containing "Nowhere" makes the listener answer with status 402.
        Type(grid, 1, 1, "1 Nowhere Lane");
        Press("OK");
        Click("Calculate Route");
        Pump(() => _boxes.Count == 2);
        Assert.Equal("Route calculation failed.", Status());

        ComboBox providers = All().OfType<ComboBox>().First(c => c.Items.Count == 4);
        providers.SelectedIndex = providers.FindStringExact("Apple Maps");
        // No declines entering a key, so no calculation starts.
        Press("No");
        Click("Calculate Route");
        Assert.Equal(["Check the route", "MapQuest error", "API key required"], _boxes);
    });

    [Fact]
    public void Cancel_StopsARunningCalculation() => Run(() =>
    {
        // "Slow" delays the listener's answer by 5 s, which leaves time to cancel while the
        // request is open.
        Type(All().OfType<DataGridView>().Single(), 1, 1, "1 Slow Lane");
        Click("Calculate Route");
        // Cancel is pressed only after the request has reached the listener.
        Pump(() => _paths.Count == 1);
        Click("Cancel");
        Pump(() => Status() == "Calculation cancelled.", 10000);
        Assert.Equal("Calculation cancelled.", Status());
        // After a cancel the button is enabled again for another try.
        Assert.True(All().OfType<Button>().Single(b => b.Text == "Calculate Route").Enabled);
    });

    /// <summary>
    /// Builds the program's host against a loopback MapQuest, saves three deliveries, shows the
    /// main window and runs <paramref name="body"/>, all on the test's own thread.
    /// </summary>
    private void Run(Action body)
    {
        // The test thread's context is restored in finally, because FormContext replaces it below.
        SynchronizationContext? previous = SynchronizationContext.Current;
        // HttpListener cannot bind port 0 itself, so a TCP listener obtains a free port and
        // releases it at once.
        System.Net.Sockets.TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using HttpListener listener = new();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The server loop ends when the listener is closed in finally.
        _ = Task.Run(() => ServeMapQuestAsync(listener));
        // A timer rather than Application.Idle: Mono may raise Idle before a modal box is shown, then wait.
        using System.Windows.Forms.Timer answering = new() { Interval = 50, Enabled = true };
        answering.Tick += Answer;
        try
        {
            using IHost host = Program.BuildHost([$"--Providers:Endpoint=http://127.0.0.1:{port}/", "--ApiKeys:MapQuest:ApiKey=mq-key"]);
            AppPaths.EnsureCreated();
            // Deleting the stored credentials leaves MapQuest's command-line key as the only
            // credential.
            File.Delete(AppPaths.CredentialsFile);
            // The settings must be saved before MainForm is resolved, so the form loads these
            // three deliveries and the start address.
            host.Services.GetRequiredService<IUserSettingsStore>().Save(new UserSettings
            {
                Provider = "MapQuest",
                StartAddress = "290 Bremner Blvd",
                Units = DistanceUnit.Kilometers,
                Deliveries =
                [
                    new() { Name = "Alice", Address = "65 Front St W", Notes = "Side door" },
                    new() { Name = "Bob", Address = "220 Yonge St" },
                    new() { Name = "Cara", Address = "55 Mill St", Latitude = 43.6503, Longitude = -79.3596 },
                ],
            });
            using (_form = host.Services.GetRequiredService<MainForm>())
            {
                // Mono's WindowsFormsSynchronizationContext posts to the thread that first used it,
                // which in a test run may be another test's thread, so awaits resume through the form.
                SynchronizationContext.SetSynchronizationContext(new FormContext(_form));
                _form.Show();
                // The form gets a second to finish loading before the body runs.
                Pump(() => false, 1000);
                body();
            }
        }
        finally
        {
            // Closing makes GetContextAsync throw, which ends ServeMapQuestAsync.
            listener.Close();
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    /// <summary>
    /// Answers MapQuest's route endpoints with one 1 km, 60 s leg per pair of locations, the
    /// middle stops reversed; an address with "Nowhere" is not routable, one with "Slow" is answered late.
    /// </summary>
    private async Task ServeMapQuestAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
            {
                return;
            }

            // The path is recorded before any delay, so a test can see the request arrive before
            // it is answered.
            lock (_paths) _paths.Add(context.Request.Url!.AbsolutePath);
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            if (body.Contains("Slow"))
            {
                await Task.Delay(5000);
            }

            // The number of locations sets the number of legs (count - 1). Range needs count >= 2,
            // or it throws.
            int count = JsonNode.Parse(body)!["locations"]!.AsArray().Count;
            // An unroutable answer has no route object at all, only MapQuest's error status and
            // message.
            JsonObject answer = body.Contains("Nowhere")
                ? new() { ["info"] = new JsonObject { ["statuscode"] = 402, ["messages"] = new JsonArray("Unable to route with given locations.") } }
                : new()
                {
                    ["info"] = new JsonObject { ["statuscode"] = 0, ["messages"] = new JsonArray() },
                    ["route"] = new JsonObject
                    {
                        ["locationSequence"] = new JsonArray([0, .. Enumerable.Range(1, count - 2).Reverse().Select(i => (JsonNode)i), count - 1]),
                        ["legs"] = new JsonArray([.. Enumerable.Range(1, count - 1).Select(i => (JsonNode)new JsonObject
                        {
                            ["distance"] = 1.0,
                            ["time"] = 60,
                            ["maneuvers"] = new JsonArray(new JsonObject { ["narrative"] = $"Drive to stop {i}", ["distance"] = 1.0, ["time"] = 60 }),
                        })]),
                    },
                };
            byte[] bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    /// <summary>Gives the next queued answer to each window the main window opened; an unexpected one is closed.</summary>
    private void Answer(object? sender, EventArgs e)
    {
        // The open forms are copied with ToList because closing a dialog changes
        // Application.OpenForms during the loop.
        foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f != _form && f.Visible && _answered.Add(f)).ToList())
        {
            // The title is logged before answering, so tests can check the order of the boxes
            // shown.
            _boxes.Add(dialog.Text);
            if (_answers.Count == 0)
            {
                // An unplanned dialog is closed so the modal loop returns instead of hanging the
                // test.
                dialog.Close();
                continue;
            }

            _answers.Dequeue()(dialog);
        }
    }

    private void Press(string button) => _answers.Enqueue(box => Button(box, button).PerformClick());

    /// <summary>Types <paramref name="file"/> into the next file dialog and presses <paramref name="button"/>.</summary>
    private void FileName(string file, string button) => _answers.Enqueue(dialog =>
    {
        // The dialog's title is taken back out of _boxes, so _boxes lists only message boxes.
        _boxes.RemoveAt(_boxes.Count - 1);
        // The file-name box is the editable combo box of exactly type ComboBox; the type filter is
        // a DropDownList.
        Descendants(dialog).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle != ComboBoxStyle.DropDownList).Text = file;
        Button(dialog, button).PerformClick();
    });

    /// <summary>
    /// Mnemonic ampersands are removed before comparing button text.
    /// </summary>
    private static Button Button(Form form, string text) => Descendants(form).OfType<Button>().First(b => b.Text.Replace("&", "") == text);

    private void Click(string text) => All().OfType<Button>().Single(b => b.Text == text).PerformClick();

    /// <summary>Presses a shortcut as the form's key processing sees it.</summary>
    private void Key(Keys keys)
    {
        // 0x100 is WM_KEYDOWN. The message carries only the key code; the modifiers travel in the
        // keys argument.
        Message message = Message.Create(_form.Handle, 0x100, (IntPtr)(keys & Keys.KeyCode), IntPtr.Zero);
        // ProcessCmdKey is protected, so it is invoked through reflection.
        typeof(Form).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(_form, [message, keys]);
    }

    private static bool Type(DataGridView grid, int row, int column, string text)
    {
        grid.CurrentCell = grid.Rows[row].Cells[column];
        // BeginEdit(true) selects the cell's text, so the assignment replaces it.
        grid.BeginEdit(true);
        grid.EditingControl.Text = text;
        // EndEdit returns false when the grid refuses the typed value.
        return grid.EndEdit();
    }

    /// <summary>A fresh file path in the temp folder, written only when <paramref name="text"/> is given.</summary>
    private static string TempFile(string extension, string? text)
    {
        // A GUID name makes each call a new path; the files are not deleted afterwards.
        string path = Path.Combine(Path.GetTempPath(), $"deliveryrouting-{Guid.NewGuid():N}{extension}");
        if (text is not null)
        {
            File.WriteAllText(path, text);
        }

        return path;
    }

    private string Status() => Descendants(_form).OfType<StatusStrip>().Single().Items[0].Text;

    private string Text<T>(string start) where T : Control => All().OfType<T>().Single(c => c.Text.StartsWith(start, StringComparison.Ordinal)).Text;

    private static List<Delivery> Items(DataGridView grid) =>
        grid.Rows.Cast<DataGridViewRow>().Select(r => r.DataBoundItem).OfType<Delivery>().ToList();

    private static List<string> Names(DataGridView grid) => Items(grid).Select(d => d.Name).ToList();

    private IEnumerable<Control> All() => Descendants(_form);

    /// <summary>
    /// Depth-first, each control listed before its children.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));

    /// <summary>
    /// Posts go through BeginInvoke, so continuations run when Pump calls DoEvents on the form's
    /// thread.
    /// </summary>
    private sealed class FormContext(Control form) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback callback, object? state) => form.BeginInvoke(callback, state);
    }

    /// <summary>
    /// DoEvents runs timer ticks and posted continuations. Pump does not fail on timeout; the
    /// following assertion does.
    /// </summary>
    private static void Pump(Func<bool> done, int milliseconds = 30000)
    {
        DateTime until = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (!done() && DateTime.UtcNow < until)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }
}
