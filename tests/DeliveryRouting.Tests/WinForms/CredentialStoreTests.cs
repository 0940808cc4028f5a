/*
 * Tests ProtectedCredentialStore against a file in a fresh temp folder and an in-memory
 * configuration holding one MapQuest key. Stored values override configuration and survive a new
 * store instance, and blank values fall back to configuration. An unreadable file is ignored and
 * replaced on the next Set.
 */
using DeliveryRouting.WinForms.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace DeliveryRouting.Tests.WinForms;

public sealed class CredentialStoreTests : IDisposable
{
    private readonly string _file = Path.Combine(Path.GetTempPath(), "credentials-" + Guid.NewGuid().ToString("N"), "credentials.dat");
    private readonly IConfiguration _configuration = new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?> { ["ApiKeys:MapQuest:ApiKey"] = "from-config" })
        .Build();

    /// <summary>
    /// Removes the whole per-test folder, including the credentials file.
    /// </summary>
    public void Dispose() => Directory.Delete(Path.GetDirectoryName(_file)!, recursive: true);

    [Fact]
    public void StoredKeyWinsOverConfiguration_IsReadBack_AndBlankFallsBackToConfiguration()
    {
        ProtectedCredentialStore store = NewStore();
        int changes = 0;
        store.Changed += (_, _) => changes++;
        Assert.Equal("from-config", store.Get("MapQuest:ApiKey"));
        // With no stored value and no configuration entry, Get returns null.
        Assert.Null(store.Get("Google:ApiKey"));

        store.Set("MapQuest:ApiKey", "  typed ");
        store.Set("MapQuest:ApiKey", "typed");
        Assert.Equal("typed", NewStore().Get("MapQuest:ApiKey"));
        // The second Set equals the first once trimmed, so only one change is raised and the new
        // store reads the trimmed value.
        Assert.Equal(1, changes);

        store.Set("MapQuest:ApiKey", "   ");
        Assert.Equal("from-config", store.Get("MapQuest:ApiKey"));
        Assert.Equal("from-config", NewStore().Get("MapQuest:ApiKey"));
        // Clearing the stored value counts as a second change.
        Assert.Equal(2, changes);
    }

    [Fact]
    public void UnreadableFile_IsIgnored_AndOverwrittenByTheNextSet()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllText(_file, "not a protected blob");

        ProtectedCredentialStore store = NewStore();
        Assert.Equal("from-config", store.Get("MapQuest:ApiKey"));
        store.Set("Google:ApiKey", "g-key");
        Assert.Equal("g-key", NewStore().Get("Google:ApiKey"));
    }

    private ProtectedCredentialStore NewStore() =>
        new(_configuration, NullLogger<ProtectedCredentialStore>.Instance, _file);
}
