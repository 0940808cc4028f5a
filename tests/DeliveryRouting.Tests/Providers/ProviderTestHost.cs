/*
 * Builds a real service provider from AddDeliveryRoutingCore and AddMapProviders, with some
 * services swapped. The host itself serves as the credential store, the clock is fixed at Now,
 * Providers:Endpoint comes from memory, and a primary HTTP handler records each request and
 * answers it with the test's callback. Tests set credentials with With or WithAppleKey, call
 * Routing, Renderer or PlanAsync, then read Requests. Disposing the host disposes the provider.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using DeliveryRouting.Core;
using DeliveryRouting.Core.Abstractions;
using DeliveryRouting.Core.Models;
using DeliveryRouting.Providers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace DeliveryRouting.Tests.Providers;

/// <summary>One request as the provider sent it.</summary>
internal sealed record Sent(HttpMethod Method, Uri Uri, IReadOnlyDictionary<string, string> Headers, string Body)
{
    /// <summary>
    /// Parses Body again on each access and throws if the body is empty or not JSON, so it suits
    /// only requests that carry JSON.
    /// </summary>
    public JsonElement Json => JsonDocument.Parse(Body).RootElement;
}

/// <summary>
/// The services AddDeliveryRoutingCore and AddMapProviders register, with credentials kept in
/// memory, a fixed clock, and every HTTP request recorded and answered by <c>answer</c>.
/// </summary>
internal sealed class ProviderTestHost : ICredentialStore, IDisposable
{
    public static readonly DateTimeOffset Now = new(2030, 5, 1, 12, 0, 0, TimeSpan.Zero);

    private readonly Dictionary<string, string> _values = [];
    private readonly ServiceProvider _services;

    public ProviderTestHost(Func<Sent, (int Status, string Body)> answer, string? endpoint = null)
    {
        // A null endpoint is stored as a key with no value.
        var services = new ServiceCollection()
            .AddLogging()
            .AddSingleton<ICredentialStore>(this)
            .AddSingleton<TimeProvider>(new FixedClock())
            .AddSingleton<IConfiguration>(new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string?> { ["Providers:Endpoint"] = endpoint }).Build());
        // Replaces the primary handler of every HttpClient made through the client factory.
        // Provider calls made that way therefore go through Handler instead of the network.
        services.ConfigureHttpClientDefaults(b => b.ConfigurePrimaryHttpMessageHandler(() => new Handler(this, answer)));
        _services = services.AddDeliveryRoutingCore().AddMapProviders().BuildServiceProvider();
    }

    public List<Sent> Requests { get; } = [];

    public IRoutingProvider Routing(MapProvider provider) => _services.GetRequiredService<IMapProviderCatalog>().GetRoutingProvider(provider);

    public IMapRenderer Renderer(MapProvider provider) => _services.GetRequiredService<IMapProviderCatalog>().GetMapRenderer(provider);

    public ProviderTestHost With(string name, string value)
    {
        _values[name] = value;
        return this;
    }

    /// <summary>Stores a new P-256 key as Apple's .p8 PEM text and returns its public half.</summary>
    public AsymmetricKeyParameter WithAppleKey()
    {
        var generator = new ECKeyPairGenerator();
        generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        var pem = new StringWriter();
        new PemWriter(pem).WriteObject(new Pkcs8Generator(pair.Private));
        With(CredentialNames.AppleTeamId, "TEAM123").With(CredentialNames.AppleKeyId, "KEY456").With(CredentialNames.ApplePrivateKey, pem.ToString());
        // The public half lets a caller check signatures made with the stored private key.
        return pair.Public;
    }

    /// <summary>
    /// Missing names read as an empty string, which the providers treat as not configured.
    /// </summary>
    public string Get(string name) => _values.TryGetValue(name, out var value) ? value : "";

    public void Set(string name, string value) => _values[name] = value;

    /// <summary>
    /// Subscriptions are accepted and ignored, so Set never raises Changed.
    /// </summary>
    public event EventHandler? Changed { add { } remove { } }

    public void Dispose() => _services.Dispose();

    /// <summary>
    /// Passes null as the third argument and no cancellation.
    /// </summary>
    public Task<RouteResult> PlanAsync(MapProvider provider, RouteRequest request)
        => _services.GetRequiredService<IRoutePlanner>().PlanAsync(provider, request, null, CancellationToken.None);

    private sealed class FixedClock : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => Now;
    }

    private sealed class Handler(ProviderTestHost host, Func<Sent, (int Status, string Body)> answer) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Request and content headers are merged into one case-insensitive map, with several
            // values of one header joined by commas. Tests can then read X-Goog-Api-Key and
            // content headers the same way.
            var headers = request.Headers.Concat(request.Content?.Headers ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<string>>>())
                .ToDictionary(h => h.Key, h => string.Join(",", h.Value), StringComparer.OrdinalIgnoreCase);
            var sent = new Sent(request.Method, request.RequestUri!, headers, request.Content is null ? "" : await request.Content.ReadAsStringAsync());
            // Locked because the HTTP client may call the handler from several threads at once.
            lock (host.Requests) host.Requests.Add(sent);
            var (status, body) = answer(sent);
            // Every answer is labelled UTF-8 JSON, whatever the status or body text.
            return new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        }
    }
}
