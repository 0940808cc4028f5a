/*
 * Tests the JSON location store against a file in a fresh temporary folder per test. xUnit builds
 * a new instance for each test, and Dispose deletes the folder.
 */
using DeliveryRouting.Core.Exceptions;
using DeliveryRouting.Core.Models;
using DeliveryRouting.Core.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace DeliveryRouting.Tests.CoreLibrary;

public sealed class JsonSavedLocationStoreTests : IDisposable
{
    /// <summary>
    /// The Guid in the name keeps tests from sharing a file.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "store-" + Guid.NewGuid().ToString("N"));
    private readonly JsonSavedLocationStore _store;

    public JsonSavedLocationStoreTests() =>
        _store = new JsonSavedLocationStore(Path.Combine(_folder, "locations.json"), NullLogger<JsonSavedLocationStore>.Instance);

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void Save_RefusesANameAlreadyTakenIgnoringCaseAndSpaces()
    {
        _store.Save(new SavedLocation { Name = "Depot", Address = "1 Main" });

        // The second name differs only in case and surrounding spaces. The message quotes it
        // trimmed, and the first entry stays unchanged.
        var error = Assert.Throws<RouteValidationException>(() => _store.Save(new SavedLocation { Name = " depot ", Address = "2 Elm" }));
        Assert.Equal("A start position named \"depot\" already exists.", error.Message);
        Assert.Equal("1 Main", Assert.Single(_store.GetAll()).Address);
    }

    [Fact]
    public void OnlyOneLocationIsDefault_AndDeletingItLeavesNone()
    {
        var changes = 0;
        _store.Changed += (_, _) => changes++;
        var depot = new SavedLocation { Name = "Depot", Address = "1 Main", IsDefault = true };
        var yard = new SavedLocation { Name = "Yard", Latitude = 43.6, Longitude = -79.4, IsDefault = true };
        _store.Save(depot);
        // Saving a second default takes the flag away from the first.
        _store.Save(yard);
        Assert.Equal(yard.Id, _store.GetDefault()?.Id);
        Assert.Equal(1, _store.GetAll().Count(l => l.IsDefault));

        _store.SetDefault(depot.Id);
        Assert.Equal(depot.Id, _store.GetDefault()?.Id);

        Assert.True(_store.Delete(depot.Id));
        // Deleting the default makes no other location the default.
        Assert.Null(_store.GetDefault());
        Assert.Equal(yard.Id, Assert.Single(_store.GetAll()).Id);
        // Changed is raised once per change: two saves, SetDefault and Delete.
        Assert.Equal(4, changes);
    }
}
