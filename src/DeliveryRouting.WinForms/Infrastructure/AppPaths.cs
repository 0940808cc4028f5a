namespace DeliveryRouting.WinForms.Infrastructure;

/// <summary>
/// Where the application keeps its per-user state and diagnostics.
/// </summary>
internal static class AppPaths
{
    /// <summary>
    /// Per-user root, <c>%LocalAppData%\DeliveryRouting</c>.
    /// </summary>
    public static string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DeliveryRouting");

    /// <summary>
    /// Serilog files, <c>%LocalAppData%\DeliveryRouting\logs</c>.
    /// </summary>
    public static string LogDirectory => Path.Combine(DataDirectory, "logs");

    /// <summary>
    /// WebView2 user data folder, kept per user so the webview never writes beside the exe.
    /// </summary>
    public static string WebViewDataDirectory => Path.Combine(DataDirectory, "WebView2");

    /// <summary>
    /// Protected credential blob.
    /// </summary>
    public static string CredentialsFile => Path.Combine(DataDirectory, "credentials.dat");

    /// <summary>
    /// Saved addresses, provider, units, avoidance toggles, and deliveries.
    /// </summary>
    public static string SettingsFile => Path.Combine(DataDirectory, "settings.json");

    /// <summary>
    /// Named start positions, <c>%LocalAppData%\DeliveryRouting\start-positions.json</c>.
    /// </summary>
    public static string StartLocationsFile => Path.Combine(DataDirectory, "start-positions.json");

    /// <summary>
    /// Creates the data and log folders if missing.
    /// </summary>
    public static void EnsureCreated()
    {
        // CreateDirectory does nothing when the folder already exists, so this is safe to call
        // before every save. Creating the log folder also creates the data folder.
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(LogDirectory);
    }
}
