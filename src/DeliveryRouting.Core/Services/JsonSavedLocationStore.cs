/*
 * Keeps saved start positions as a JSON array in one file, rereading the whole file on every call
 * and rewriting it on every change. Each public operation loads the list under one lock, edits it
 * in memory, writes it back through a temporary file, and raises Changed once the lock is
 * released. Save validates input and rejects a second entry whose trimmed name matches
 * case-insensitively. When the saved entry is the default, Save clears IsDefault on all the
 * others, so at most one default is written.
 */
using System.Text.Json;
using DeliveryRouting.Core.Abstractions;
using DeliveryRouting.Core.Exceptions;
using DeliveryRouting.Core.Models;
using Microsoft.Extensions.Logging;

namespace DeliveryRouting.Core.Services;

/// <summary>
/// Saved start positions in a single JSON file. Operations are serialized with a lock.
/// </summary>
public sealed class JsonSavedLocationStore : ISavedLocationStore
{
    /// <summary>
    /// Raised after Save, after SetDefault, and after a Delete that removed something; handlers run
    /// after the lock is released.
    /// </summary>
    public event EventHandler? Changed;

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _filePath;
    private readonly ILogger<JsonSavedLocationStore> _logger;
    /// <summary>
    /// Guards each load-edit-write sequence within this instance only; it does not coordinate with
    /// other instances or processes using the same file.
    /// </summary>
    private readonly object _sync = new();

    public JsonSavedLocationStore(string filePath, ILogger<JsonSavedLocationStore> logger)
    {
        _filePath = filePath;
        _logger = logger;
    }

    public IReadOnlyList<SavedLocation> GetAll()
    {
        lock (_sync) return Load().Select(l => l.Clone()).ToList();
    }

    public SavedLocation? Find(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        // Find and GetDefault hold the lock only inside GetAll, so each call reads a fresh
        // snapshot of the file.
        return GetAll().FirstOrDefault(l => l.Id == id);
    }

    public SavedLocation? GetDefault() => GetAll().FirstOrDefault(l => l.IsDefault);

    public void Save(SavedLocation location)
    {
        ArgumentNullException.ThrowIfNull(location);
        Validate(location);

        lock (_sync)
        {
            var locations = Load();
            // An entry with a matching Id is replaced in place; otherwise the copy is appended.
            var existingIndex = locations.FindIndex(l => l.Id == location.Id);
            var copy = location.Clone();
            if (existingIndex >= 0) locations[existingIndex] = copy;
            else locations.Add(copy);

            // This runs after the insert, so the entry's own stored row is excluded by its Id. For
            // example, " depot" conflicts with an existing "Depot". Throwing here skips Write,
            // which leaves the file unchanged.
            if (locations.Any(l => l.Id != copy.Id &&
                string.Equals(l.Name.Trim(), copy.Name.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                throw new RouteValidationException(
                    $"A start position named \"{copy.Name.Trim()}\" already exists.");
            }

            if (copy.IsDefault)
            {
                // At most one default.
                foreach (var other in locations.Where(l => l.Id != copy.Id)) other.IsDefault = false;
            }

            Write(locations);
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    public bool Delete(string id)
    {
        bool removed;
        lock (_sync)
        {
            var locations = Load();
            removed = locations.RemoveAll(l => l.Id == id) > 0;
            if (removed) Write(locations);
        }

        if (removed) Changed?.Invoke(this, EventArgs.Empty);
        return removed;
    }

    public void SetDefault(string id)
    {
        lock (_sync)
        {
            var locations = Load();
            // An id that matches no entry clears every default, yet the file is still rewritten
            // and Changed is still raised.
            foreach (var location in locations) location.IsDefault = location.Id == id;
            Write(locations);
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    private static void Validate(SavedLocation location)
    {
        if (string.IsNullOrWhiteSpace(location.Name))
            throw new RouteValidationException("Enter a name for the start position.");
        if (string.IsNullOrWhiteSpace(location.Address) && location.Location == null)
            throw new RouteValidationException("Enter an address or coordinates for the start position.");
        if (location.Latitude.HasValue != location.Longitude.HasValue)
            throw new RouteValidationException("Enter both latitude and longitude, or leave both blank.");
        // A latitude that is set but produces no Location is reported as out of range.
        if (location.Latitude is not null && location.Location == null)
            throw new RouteValidationException("Latitude must be between -90 and 90, and longitude between -180 and 180.");
    }

    private List<SavedLocation> Load()
    {
        if (!File.Exists(_filePath)) return [];
        try
        {
            var json = File.ReadAllText(_filePath);
            var locations = JsonSerializer.Deserialize<List<SavedLocation>>(json, JsonOptions);
            // Entries with a blank Id are dropped, so they are never returned and disappear on the
            // next write.
            return locations?.Where(l => !string.IsNullOrWhiteSpace(l.Id)).ToList() ?? [];
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // JSON, IO and access errors are logged and treated as an empty store; other exception
            // types propagate.
            _logger.LogWarning(ex, "Saved start positions could not be read from {Path}", _filePath);
            return [];
        }
    }

    private void Write(List<SavedLocation> locations)
    {
        var directory = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

        // Entries are stored sorted by name, using the current culture and ignoring case.
        var ordered = locations.OrderBy(l => l.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        var json = JsonSerializer.Serialize(ordered, JsonOptions);
        var temp = _filePath + ".tmp";
        // Writing to a .tmp sibling and then moving it over the target replaces the file in one
        // step, instead of truncating it while writing.
        File.WriteAllText(temp, json);
        File.Move(temp, _filePath, overwrite: true);
    }
}
