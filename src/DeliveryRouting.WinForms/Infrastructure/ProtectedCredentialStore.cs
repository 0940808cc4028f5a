/*
 * Holds named API keys in a dictionary read once at construction from a file encrypted with DPAPI
 * for the current user, and falls back to configuration under "ApiKeys:<name>" when no usable
 * value is stored. Set trims the value and treats blank as removal. On a real change it rewrites
 * the whole encrypted file under the lock, then raises Changed after the lock is released. A file
 * that can't be read, decrypted or parsed is logged and the store starts empty, and the next Set
 * replaces it.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DeliveryRouting.Core.Abstractions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace DeliveryRouting.WinForms.Infrastructure;

/// <summary>
/// Site credentials entered in the application, held as a DPAPI user-scope blob. Machine scope
/// would let any other account on the machine read the keys, and a flat file or registry value
/// is one a backup or screenshot of config carries off.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ProtectedCredentialStore : ICredentialStore
{
    /// <summary>
    /// Protect and Unprotect must use the same entropy; a file written with different bytes fails
    /// to decrypt, and Load treats it as empty.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DeliveryRouting.Credentials.v1");

    private readonly IConfiguration _configuration;
    private readonly ILogger<ProtectedCredentialStore> _logger;
    private readonly string _filePath;
    private readonly object _sync = new();
    private readonly Dictionary<string, string> _values;

    /// <summary>
    /// Creates the store over the configured or per-user credentials file.
    /// </summary>
    public ProtectedCredentialStore(IConfiguration configuration, ILogger<ProtectedCredentialStore> logger)
        : this(configuration, logger, AppPaths.CredentialsFile)
    {
    }

    /// <summary>
    /// Load runs here, so building the store does the file read and decryption.
    /// </summary>
    internal ProtectedCredentialStore(IConfiguration configuration, ILogger<ProtectedCredentialStore> logger, string filePath)
    {
        _configuration = configuration;
        _logger = logger;
        _filePath = filePath;
        _values = Load();
    }

    /// <inheritdoc />
    public event EventHandler? Changed;

    /// <inheritdoc />
    public string? Get(string name)
    {
        lock (_sync)
        {
            // A blank stored value is treated as absent and falls through to configuration; a
            // blank configured value yields null.
            if (_values.TryGetValue(name, out string? stored) && !string.IsNullOrWhiteSpace(stored))
            {
                return stored;
            }
        }

        string? configured = _configuration[$"ApiKeys:{name}"];
        return string.IsNullOrWhiteSpace(configured) ? null : configured;
    }

    /// <inheritdoc />
    public void Set(string name, string? value)
    {
        lock (_sync)
        {
            string? current = _values.GetValueOrDefault(name);
            // For example, "  abc  " becomes "abc", while null, "" and "   " all become null,
            // meaning removal.
            string? next = string.IsNullOrWhiteSpace(value) ? null : value.Trim();

            // When the value is unchanged, it returns without writing the file or raising Changed.
            if (current == next)
            {
                return;
            }

            if (next is null)
            {
                _values.Remove(name);
            }
            else
            {
                _values[name] = next;
            }

            // Exceptions from Save are not caught, so a write or DPAPI failure reaches the caller
            // with the dictionary already changed and Changed not raised.
            Save();
        }

        _logger.LogInformation("Credential {Name} updated", name);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private Dictionary<string, string> Load()
    {
        if (!File.Exists(_filePath))
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }

        try
        {
            byte[] protectedBytes = File.ReadAllBytes(_filePath);
            byte[] plainBytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            Dictionary<string, string>? values = JsonSerializer.Deserialize<Dictionary<string, string>>(plainBytes);
            // The result is copied into a new dictionary whose comparer is explicitly ordinal, so
            // names match case-sensitively.
            return values is null
                ? new Dictionary<string, string>(StringComparer.Ordinal)
                : new Dictionary<string, string>(values, StringComparer.Ordinal);
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Saved credentials could not be read and will be ignored; re-enter them in Tools > API Keys");
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }

    private void Save()
    {
        string? directory = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        byte[] plainBytes = JsonSerializer.SerializeToUtf8Bytes(_values);
        byte[] protectedBytes = ProtectedData.Protect(plainBytes, Entropy, DataProtectionScope.CurrentUser);

        string temporaryPath = _filePath + ".tmp";
        File.WriteAllBytes(temporaryPath, protectedBytes);
        // The real file is replaced only after the whole encrypted blob has been written to the
        // temporary path.
        File.Move(temporaryPath, _filePath, overwrite: true);
    }
}
