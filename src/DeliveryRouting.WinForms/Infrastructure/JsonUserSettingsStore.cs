/*
 * Loads and saves the user settings object as indented JSON in the per-user settings file. Load
 * returns a fresh default object when the file is missing, when it holds a JSON null, or when it
 * can't be read or parsed, logging only the last case. Save writes to a temporary file, then moves
 * it over the real one, and logs instead of throwing on I/O or access errors.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace DeliveryRouting.WinForms.Infrastructure;

/// <summary>
/// Settings file. A missing or unreadable file means defaults, never a failure to start.
/// </summary>
public sealed class JsonUserSettingsStore : IUserSettingsStore
{
    /// <summary>
    /// Enums are stored by member name, so a name that no longer matches a member raises
    /// JsonException in Load, which then falls back to defaults.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly ILogger<JsonUserSettingsStore> _logger;

    /// <summary>
    /// Creates the store.
    /// </summary>
    public JsonUserSettingsStore(ILogger<JsonUserSettingsStore> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public UserSettings Load()
    {
        if (!File.Exists(AppPaths.SettingsFile))
        {
            return new UserSettings();
        }

        try
        {
            string json = File.ReadAllText(AppPaths.SettingsFile);
            // A file containing just "null" deserializes to null and is replaced by defaults here.
            return JsonSerializer.Deserialize<UserSettings>(json, JsonOptions) ?? new UserSettings();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "User settings could not be read; defaults will be used");
            return new UserSettings();
        }
    }

    /// <inheritdoc />
    public void Save(UserSettings settings)
    {
        try
        {
            AppPaths.EnsureCreated();
            string temporaryPath = AppPaths.SettingsFile + ".tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(settings, JsonOptions));
            // The overwriting move runs only after the full text is written, so a failed write
            // leaves the previous settings file in place.
            File.Move(temporaryPath, AppPaths.SettingsFile, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "User settings could not be saved");
        }
    }
}
