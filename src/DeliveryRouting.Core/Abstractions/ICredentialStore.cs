namespace DeliveryRouting.Core.Abstractions;

/// <summary>
/// Well-known credential names — each <c>&lt;PROVIDER&gt;:&lt;NAME&gt;</c> — so appsettings, environment variables and
/// this store are interchangeable homes for the same secret.
/// </summary>
public static class CredentialNames
{
    public const string GoogleApiKey = "Google:ApiKey";
    public const string GoogleMapsJsApiKey = "Google:MapsJsApiKey";
    public const string AzureMapsKey = "AzureMaps:SubscriptionKey";
    public const string MapQuestApiKey = "MapQuest:ApiKey";
    public const string AppleTeamId = "Apple:TeamId";
    public const string AppleKeyId = "Apple:KeyId";
    public const string ApplePrivateKey = "Apple:PrivateKey";

    /// <summary>
    /// Must list every constant above. A new name left out here is skipped by anything that
    /// iterates All.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        GoogleApiKey, GoogleMapsJsApiKey, AzureMapsKey, MapQuestApiKey,
        AppleTeamId, AppleKeyId, ApplePrivateKey
    ];
}

/// <summary>
/// Central access to the credentials the map providers need, keyed by the names in
/// <see cref="CredentialNames"/>. <see cref="Changed"/> is raised when a value is updated.
/// </summary>
public interface ICredentialStore
{
    /// <summary>
    /// Takes the full name with its provider prefix, e.g. CredentialNames.AzureMapsKey, not a bare
    /// key.
    /// </summary>
    string Get(string name);

    void Set(string name, string value);

    event EventHandler? Changed;
}
