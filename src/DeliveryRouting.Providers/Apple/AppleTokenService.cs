using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DeliveryRouting.Core.Abstractions;
using DeliveryRouting.Core.Exceptions;
using DeliveryRouting.Core.Models;
using DeliveryRouting.Providers.Common;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace DeliveryRouting.Providers.Apple;

/// <summary>
/// Signs ES256 JWTs with BouncyCastle (Mono has no ECDsa) and exchanges one for a Maps Server API
/// access token at <see cref="TokenUrl"/>.
/// </summary>
public sealed class AppleTokenService : IAppleTokenService
{
    public const string HttpClientName = "AppleToken";
    internal const string TokenUrl = "https://maps-api.apple.com/v1/token";

    /// <summary>Lifetime of the signed token sent to the token endpoint.</summary>
    private static readonly TimeSpan AuthTokenLifetime = TimeSpan.FromMinutes(30);

    /// <summary>A cached access token is renewed this long before Apple says it expires.</summary>
    private static readonly TimeSpan RenewBefore = TimeSpan.FromMinutes(1);

    private readonly ICredentialStore _credentials;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly TimeProvider _timeProvider;
    // Apple's legs are requested concurrently; one fetch at a time lets them share a token.
    private readonly SemaphoreSlim _fetchLock = new(1, 1);
    private AccessToken? _accessToken;

    public AppleTokenService(ICredentialStore credentials, IHttpClientFactory httpClientFactory, TimeProvider timeProvider)
    {
        _credentials = credentials;
        _httpClientFactory = httpClientFactory;
        _timeProvider = timeProvider;
    }

    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(_credentials.Get(CredentialNames.AppleTeamId)) &&
        !string.IsNullOrWhiteSpace(_credentials.Get(CredentialNames.AppleKeyId)) &&
        !string.IsNullOrWhiteSpace(_credentials.Get(CredentialNames.ApplePrivateKey));

    public string CreateMapKitJsToken(TimeSpan lifetime) => CreateToken(lifetime);

    public async Task<string> GetServerAccessTokenAsync(CancellationToken cancellationToken)
    {
        await _fetchLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_accessToken is { } cached && _timeProvider.GetUtcNow() < cached.RenewAt)
            {
                return cached.Token;
            }

            using var request = new HttpRequestMessage(HttpMethod.Get, TokenUrl);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", CreateToken(AuthTokenLifetime));
            using var document = await ProviderHttp.SendAsync(
                _httpClientFactory.CreateClient(HttpClientName), request, MapProvider.Apple, ReadError, cancellationToken)
                .ConfigureAwait(false);

            var token = document.RootElement.Prop("accessToken").AsString();
            if (string.IsNullOrEmpty(token))
            {
                throw new RoutingException("Apple Maps returned no access token.", MapProvider.Apple);
            }

            var expiresIn = TimeSpan.FromSeconds(document.RootElement.Prop("expiresInSeconds").AsDouble());
            _accessToken = new AccessToken(token!, _timeProvider.GetUtcNow() + expiresIn - RenewBefore);
            return token!;
        }
        finally
        {
            _fetchLock.Release();
        }
    }

    public void InvalidateServerAccessToken() => _accessToken = null;

    /// <summary>
    /// Reads Apple's error body, <c>{"error": {"message": ..., "details": [...]}}</c>, as "message
    /// (details)"; null when it has neither.
    /// </summary>
    public static string? ReadError(JsonElement root)
    {
        var error = root.Prop("error");
        var message = error.Prop("message").AsString();
        var details = string.Join("; ", error.Prop("details").Items().Select(d => d.AsString()).OfType<string>());
        if (string.IsNullOrWhiteSpace(message)) return details.Length == 0 ? null : details;
        return details.Length == 0 ? message : message + " (" + details + ")";
    }

    /// <summary>An ES256 JWT: header alg and kid, claims iss, iat and exp.</summary>
    private string CreateToken(TimeSpan lifetime)
    {
        if (!IsConfigured)
        {
            throw new ProviderNotConfiguredException(MapProvider.Apple);
        }

        var key = ReadPrivateKey(_credentials.Get(CredentialNames.ApplePrivateKey));
        var now = _timeProvider.GetUtcNow();
        var header = new JsonObject { ["alg"] = "ES256", ["kid"] = _credentials.Get(CredentialNames.AppleKeyId).Trim(), ["typ"] = "JWT" };
        var claims = new JsonObject
        {
            ["iss"] = _credentials.Get(CredentialNames.AppleTeamId).Trim(),
            ["iat"] = now.ToUnixTimeSeconds(),
            ["exp"] = (now + lifetime).ToUnixTimeSeconds(),
        };

        var signingInput = Base64Url(Encoding.UTF8.GetBytes(header.ToJsonString())) + "." +
                           Base64Url(Encoding.UTF8.GetBytes(claims.ToJsonString()));
        // PLAIN-ECDSA gives the fixed-length r||s signature that JWS expects, not DER.
        var signer = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
        signer.Init(true, key);
        var input = Encoding.ASCII.GetBytes(signingInput);
        signer.BlockUpdate(input, 0, input.Length);
        return signingInput + "." + Base64Url(signer.GenerateSignature());
    }

    /// <summary>Reads the .p8 PEM text (PKCS#8 "PRIVATE KEY"; "EC PRIVATE KEY" is accepted too).</summary>
    private static ECPrivateKeyParameters ReadPrivateKey(string pem)
    {
        object? value;
        try
        {
            value = new PemReader(new StringReader(pem.Trim())).ReadObject();
        }
        catch (Exception ex) when (ex is IOException or PemException or ArgumentException or FormatException or InvalidCastException)
        {
            throw new RoutingException("The Apple private key could not be read: " + ex.Message, MapProvider.Apple, null, ex);
        }

        return value switch
        {
            ECPrivateKeyParameters key => key,
            AsymmetricCipherKeyPair { Private: ECPrivateKeyParameters key } => key,
            _ => throw new RoutingException(
                "The Apple private key could not be read: paste the whole .p8 file, including its BEGIN and END lines.",
                MapProvider.Apple),
        };
    }

    private static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>A reference, so InvalidateServerAccessToken can drop it without taking the lock.</summary>
    private sealed record AccessToken(string Token, DateTimeOffset RenewAt);
}
