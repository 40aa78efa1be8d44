/*
 * Serves the current portfolio over a LanSharingServer and describes how to pair with it. The
 * server calls HandleAuthorizedRequestAsync for each request. That handler asks the payload
 * factory for fresh data each time and answers /manifest with metadata and /portfolio with the raw
 * portfolio JSON. Token, URLs and running state are read through from the server.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace StockTracker;

internal sealed class PortfolioSharePayload
{
    public string PortfolioJson { get; set; } = string.Empty;
    public string PortfolioVersion { get; set; } = string.Empty;
    public int PositionCount { get; set; }
    public string PortfolioFileName { get; set; } = string.Empty;
    public DateTimeOffset? LastSavedUtc { get; set; }
}

internal sealed class PortfolioSharingService : IPortfolioSharingService, IDisposable
{
    private const int DefaultPort = 50637;
    private readonly Func<PortfolioSharePayload> _payloadFactory;
    private readonly LanSharingServer _server;
    private bool _disposed;

    /// <summary>
    /// The public constructor uses the server's preferred local IPv4 addresses. The internal
    /// overload lets the address list be supplied instead.
    /// </summary>
    public PortfolioSharingService(Func<PortfolioSharePayload> payloadFactory)
        : this(payloadFactory, LanSharingServer.GetPreferredLocalIPv4Addresses)
    {
    }

    internal PortfolioSharingService(
        Func<PortfolioSharePayload> payloadFactory,
        Func<IReadOnlyList<string>> addressesFactory)
    {
        _payloadFactory = payloadFactory ?? throw new ArgumentNullException(nameof(payloadFactory));
        _server = new LanSharingServer(
            DefaultPort,
            addressesFactory,
            HandleAuthorizedRequestAsync,
            "portfolio sharing");
    }

    public bool IsRunning => _server.IsRunning;
    public string? Token => _server.Token;
    public string? ShareUrl => _server.ShareUrl;
    public IReadOnlyList<string> ShareUrls => _server.ShareUrls;

    /// <summary>
    /// Built on every read from the current ShareUrl and Token. When the server has none yet, those
    /// fields serialize as JSON null.
    /// </summary>
    public string? PairingPayload
    {
        get
        {
            var payload = new
            {
                app = "st",
                v = 1,
                type = "p",
                url = ShareUrl,
                token = Token
            };
            return JsonSerializer.Serialize(payload);
        }
    }

    public void Start() => Start(DefaultPort);

    /// <summary>
    /// Checks for disposal before starting, so starting a disposed service throws
    /// ObjectDisposedException.
    /// </summary>
    internal void Start(int preferredPort)
    {
        ThrowIfDisposed();
        _server.Start(preferredPort);
    }

    public void Stop() => _server.Stop();

    private Task<LanSharingResponse?> HandleAuthorizedRequestAsync(
        LanSharingRequest request,
        CancellationToken cancellationToken)
    {
        if (string.Equals(request.Path, "/manifest", StringComparison.OrdinalIgnoreCase))
        {
            // The factory runs per request, so each manifest reflects the portfolio at that moment
            // rather than at startup.
            var payload = _payloadFactory();
            return Task.FromResult<LanSharingResponse?>(LanSharingResponse.Json(200, "OK", new
            {
                app = "StockTracker",
                machine = Environment.MachineName,
                portfolioVersion = payload.PortfolioVersion,
                positionCount = payload.PositionCount,
                portfolioFileName = payload.PortfolioFileName,
                lastSavedUtc = payload.LastSavedUtc,
                generatedUtc = DateTimeOffset.UtcNow,
                portfolioUrl = "/portfolio"
            }));
        }

        if (string.Equals(request.Path, "/portfolio", StringComparison.OrdinalIgnoreCase))
        {
            var payload = _payloadFactory();
            // Returns the stored JSON text as is, with an explicit JSON content type, instead of
            // serializing an object.
            return Task.FromResult<LanSharingResponse?>(LanSharingResponse.Text(
                200,
                "OK",
                "application/json",
                payload.PortfolioJson));
        }

        // Paths are matched case-insensitively. Any other path returns null.
        return Task.FromResult<LanSharingResponse?>(null);
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(PortfolioSharingService));
    }

    public void Dispose()
    {
        // Repeated calls return early, so the server is disposed only once.
        if (_disposed)
            return;

        _server.Dispose();
        _disposed = true;
    }
}
