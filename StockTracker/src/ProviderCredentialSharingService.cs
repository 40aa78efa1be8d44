/*
 * Serves the stored provider credentials over the local network. A LanSharingServer passes each
 * authorized request to HandleAuthorizedRequestAsync, which answers two paths. One returns a
 * plaintext manifest of providers. The other returns the credential values, encrypted with AES-GCM
 * under a random 256-bit key created in the constructor. That key is placed only in the pairing
 * payload and never in an HTTP response, so a receiver needs the payload to decrypt. Only the
 * first credentials request of a service instance gets the data.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace StockTracker;

internal sealed class ProviderCredentialShareProvider
{
    public string ProviderId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
}

internal sealed class ProviderCredentialShareItem
{
    public string ProviderId { get; set; } = string.Empty;
    public Dictionary<string, string> Values { get; set; } = [];
}

internal sealed class ProviderCredentialSharingService : IDisposable
{
    private const int DefaultPort = 50657;
    /// <summary>
    /// The 16-byte (128-bit) GCM tag length is used both to construct AesGcm and to size the tag
    /// buffer, and the two must match.
    /// </summary>
    private const int AesGcmTagSize = 16;
    private readonly IReadOnlyList<ProviderCredentialShareProvider> _providers;
    private readonly IReadOnlyList<ProviderCredentialSet> _credentials;
    private readonly byte[] _transferKey;
    private readonly LanSharingServer _server;
    private readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true };
    private bool _disposed;
    /// <summary>
    /// This is set by the first /credentials request, after which every later request for that path
    /// gets 410 Gone.
    /// </summary>
    private bool _credentialsServed;

    public ProviderCredentialSharingService(
        IReadOnlyList<ProviderCredentialShareProvider> providers,
        IReadOnlyList<ProviderCredentialSet> credentials)
        : this(providers, credentials, LanSharingServer.GetPreferredLocalIPv4Addresses)
    {
    }

    /// <summary>
    /// This overload lets the source of local addresses be supplied. The public constructor uses
    /// LanSharingServer.GetPreferredLocalIPv4Addresses.
    /// </summary>
    internal ProviderCredentialSharingService(
        IReadOnlyList<ProviderCredentialShareProvider> providers,
        IReadOnlyList<ProviderCredentialSet> credentials,
        Func<IReadOnlyList<string>> addressesFactory)
    {
        _providers = providers ?? throw new ArgumentNullException(nameof(providers));
        _credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
        // 32 random bytes give an AES-256 key, which matches the "A256GCM" label in the responses.
        _transferKey = RandomNumberGenerator.GetBytes(32);
        _server = new LanSharingServer(DefaultPort, addressesFactory, HandleAuthorizedRequestAsync, "credential sharing");
    }

    public bool IsRunning => _server.IsRunning;
    public string Token => _server.Token;
    public string ShareUrl => _server.ShareUrl;
    public IReadOnlyList<string> ShareUrls => _server.ShareUrls;
    /// <summary>
    /// The payload is rebuilt on every get. It carries the base64 key, so 32 bytes become 44
    /// characters, together with the URL and token needed to reach the server.
    /// </summary>
    public string PairingPayload => JsonSerializer.Serialize(new
    {
        app = "st",
        v = 1,
        type = "pc",
        shareUrl = ShareUrl,
        token = Token,
        key = Convert.ToBase64String(_transferKey)
    });

    public void Start()
    {
        ThrowIfDisposed();
        _server.Start();
    }

    public void Stop()
    {
        _server.Stop();
    }

    private Task<LanSharingResponse?> HandleAuthorizedRequestAsync(LanSharingRequest request, CancellationToken cancellationToken)
    {
        // Paths are compared case-insensitively, so "/Credential-Manifest" also matches.
        if (string.Equals(request.Path, "/credential-manifest", StringComparison.OrdinalIgnoreCase))
        {
            // The manifest exposes only provider ids and display names, and it points the receiver
            // to the encrypted endpoint.
            var manifest = new
            {
                app = "StockTracker",
                backup = "providerCredentials",
                source = Environment.MachineName,
                providerCount = _providers.Count,
                providers = _providers,
                exportedAt = DateTimeOffset.UtcNow,
                securedCredentialPath = "/credentials",
                securedCredentialEncryption = "A256GCM"
            };
            return Task.FromResult<LanSharingResponse?>(LanSharingResponse.Json(200, "OK", manifest));
        }

        if (string.Equals(request.Path, "/credentials", StringComparison.OrdinalIgnoreCase))
        {
            if (_credentialsServed)
            {
                return Task.FromResult<LanSharingResponse?>(LanSharingResponse.Text(410, "Gone", "text/plain", "Credentials already transferred"));
            }

            // The flag is set before the payload is built, which makes this request the only one
            // that returns the credentials.
            _credentialsServed = true;
            return Task.FromResult<LanSharingResponse?>(LanSharingResponse.Json(200, "OK", CreateEncryptedCredentialPayload()));
        }

        // Any other path returns null, which leaves the response to LanSharingServer.
        return Task.FromResult<LanSharingResponse?>(null);
    }

    private object CreateEncryptedCredentialPayload()
    {
        var backup = new
        {
            app = "StockTracker",
            version = 1,
            backup = "providerCredentials",
            exportedAt = DateTimeOffset.UtcNow,
            providers = _credentials
                .Select(credentials => new ProviderCredentialShareItem
                {
                    ProviderId = credentials.ProviderId,
                    Values = new Dictionary<string, string>(credentials.Values)
                })
                .ToArray()
        };

        var plaintext = JsonSerializer.SerializeToUtf8Bytes(backup, _jsonOptions);
        // A fresh 12-byte nonce is drawn on each call, which is the standard GCM nonce size, so no
        // nonce is ever reused with this key.
        var nonce = RandomNumberGenerator.GetBytes(12);
        // GCM does not pad, so the ciphertext is exactly as long as the plaintext.
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[AesGcmTagSize];
        using (var aesGcm = new AesGcm(_transferKey, AesGcmTagSize))
        {
            aesGcm.Encrypt(nonce, plaintext, ciphertext, tag);
        }

        // The nonce, ciphertext and tag are sent separately as base64. Decrypting needs all three
        // plus the key from the pairing payload.
        return new
        {
            app = "StockTracker",
            backup = "providerCredentials",
            encryption = "A256GCM",
            nonce = Convert.ToBase64String(nonce),
            ciphertext = Convert.ToBase64String(ciphertext),
            tag = Convert.ToBase64String(tag)
        };
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(ProviderCredentialSharingService));
        }
    }

    public void Dispose()
    {
        // A repeated Dispose returns early, so the server is disposed only once.
        if (_disposed)
        {
            return;
        }

        _server.Dispose();
        _disposed = true;
    }
}
