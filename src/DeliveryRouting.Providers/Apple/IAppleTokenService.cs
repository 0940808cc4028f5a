namespace DeliveryRouting.Providers.Apple;

/// <summary>
/// Creates the signed tokens Apple Maps needs from the stored Team ID, Key ID and private key,
/// and keeps the Maps Server API access token between requests.
/// </summary>
public interface IAppleTokenService
{
    /// <summary>True when a Team ID, Key ID and private key are all stored.</summary>
    bool IsConfigured { get; }

    /// <summary>A signed token for MapKit JS, valid for <paramref name="lifetime"/>.</summary>
    string CreateMapKitJsToken(TimeSpan lifetime);

    /// <summary>The cached server access token, fetched from Apple when there is none or it is about to expire.</summary>
    Task<string> GetServerAccessTokenAsync(CancellationToken cancellationToken);

    /// <summary>Drops the cached server access token, so the next request fetches a new one.</summary>
    void InvalidateServerAccessToken();
}
