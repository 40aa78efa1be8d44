using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace StockTracker;

/// <summary>
/// A request that carried the server's token; the path is without its query string.
/// </summary>
internal sealed class LanSharingRequest
{
    public LanSharingRequest(string path)
    {
        Path = path;
    }

    public string Path { get; }
}

/// <summary>
/// The status line, content type and body LanSharingServer sends back.
/// </summary>
internal sealed class LanSharingResponse
{
    private LanSharingResponse(int status, string reason, string contentType, string body)
    {
        Status = status;
        Reason = reason;
        ContentType = contentType;
        Body = body;
    }

    public int Status { get; }
    public string Reason { get; }
    public string ContentType { get; }
    public string Body { get; }

    public static LanSharingResponse Json(int status, string reason, object body) =>
        new(status, reason, "application/json", JsonSerializer.Serialize(body));

    public static LanSharingResponse Text(int status, string reason, string contentType, string body) =>
        new(status, reason, contentType, body);
}

/// <summary>
/// A small HTTP/1.1 server for the phone app on the LAN. It listens on the addresses from its
/// factory, makes a fresh token at each start and passes only requests carrying that token as a
/// bearer token to the handler; others get 401, and a handler answering null gives 404.
/// </summary>
internal sealed class LanSharingServer : IDisposable
{
    private readonly int _defaultPort;
    private readonly Func<IReadOnlyList<string>> _addressesFactory;
    private readonly Func<LanSharingRequest, CancellationToken, Task<LanSharingResponse?>> _authorizedRequestHandler;
    private readonly string _featureName;
    private readonly List<TcpListener> _listeners = new();
    private CancellationTokenSource? _cancellation;

    public LanSharingServer(
        int defaultPort,
        Func<IReadOnlyList<string>> addressesFactory,
        Func<LanSharingRequest, CancellationToken, Task<LanSharingResponse?>> authorizedRequestHandler,
        string featureName)
    {
        _defaultPort = defaultPort;
        _addressesFactory = addressesFactory ?? throw new ArgumentNullException(nameof(addressesFactory));
        _authorizedRequestHandler = authorizedRequestHandler ?? throw new ArgumentNullException(nameof(authorizedRequestHandler));
        _featureName = featureName;
    }

    public bool IsRunning => _cancellation != null;

    /// <summary>
    /// Null while stopped.
    /// </summary>
    public string? Token { get; private set; }

    public string? ShareUrl => ShareUrls.Count > 0 ? ShareUrls[0] : null;

    /// <summary>
    /// One "http://address:port/" per address listened on; empty while stopped.
    /// </summary>
    public IReadOnlyList<string> ShareUrls { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Lists this machine's LAN IPv4 addresses, those of interfaces with a default gateway first.
    /// </summary>
    public static IReadOnlyList<string> GetPreferredLocalIPv4Addresses()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(networkInterface => networkInterface.OperationalStatus == OperationalStatus.Up
                && networkInterface.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
            .Select(networkInterface => networkInterface.GetIPProperties())
            .OrderByDescending(properties => properties.GatewayAddresses.Any(gateway => gateway.Address.AddressFamily == AddressFamily.InterNetwork))
            .SelectMany(properties => properties.UnicastAddresses)
            .Select(unicast => unicast.Address)
            .Where(address => address.AddressFamily == AddressFamily.InterNetwork
                && !IPAddress.IsLoopback(address)
                && !address.ToString().StartsWith("169.254.", StringComparison.Ordinal))
            .Select(address => address.ToString())
            .Distinct()
            .ToArray();
    }

    public void Start() => Start(_defaultPort);

    /// <summary>
    /// Where the preferred port is taken, listens on a free port chosen by the system.
    /// </summary>
    public void Start(int preferredPort)
    {
        if (IsRunning)
        {
            return;
        }

        IReadOnlyList<string> addresses = _addressesFactory();
        if (addresses.Count == 0)
        {
            throw new InvalidOperationException($"No LAN IPv4 address was found for {_featureName}.");
        }

        int port;
        try
        {
            port = Listen(addresses, preferredPort);
        }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.AddressAlreadyInUse)
        {
            port = Listen(addresses, 0);
        }

        Token = RandomNumberGenerator.GetHexString(32, lowercase: true);
        ShareUrls = addresses.Select(address => $"http://{address}:{port}/").ToArray();
        _cancellation = new CancellationTokenSource();
        foreach (TcpListener listener in _listeners)
        {
            _ = AcceptClientsAsync(listener, _cancellation.Token);
        }
    }

    /// <summary>
    /// Port 0 lets the first listener take a free port, which the other addresses then share. A
    /// failure stops the listeners already started.
    /// </summary>
    private int Listen(IReadOnlyList<string> addresses, int port)
    {
        try
        {
            foreach (string address in addresses)
            {
                var listener = new TcpListener(IPAddress.Parse(address), port);
                _listeners.Add(listener);
                listener.Start();
                port = ((IPEndPoint)listener.LocalEndpoint).Port;
            }
        }
        catch
        {
            StopListeners();
            throw;
        }

        return port;
    }

    public void Stop()
    {
        _cancellation?.Cancel();
        _cancellation = null;
        StopListeners();
        Token = null;
        ShareUrls = Array.Empty<string>();
    }

    private void StopListeners()
    {
        foreach (TcpListener listener in _listeners)
        {
            listener.Stop();
        }

        _listeners.Clear();
    }

    private async Task AcceptClientsAsync(TcpListener listener, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(cancellationToken);
            }
            catch (Exception)
            {
                // Stopping the listener ends the wait with an exception.
                return;
            }

            _ = HandleClientAsync(client, cancellationToken);
        }
    }

    /// <summary>
    /// Reads one request (request line and headers; these GET requests have no body), answers it
    /// and closes the connection.
    /// </summary>
    private async Task HandleClientAsync(TcpClient client, CancellationToken cancellationToken)
    {
        using (client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                using var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, leaveOpen: true);
                string? requestLine = await reader.ReadLineAsync(cancellationToken);
                string? authorization = null;
                string? header;
                while (!string.IsNullOrEmpty(header = await reader.ReadLineAsync(cancellationToken)))
                {
                    if (header.StartsWith("Authorization:", StringComparison.OrdinalIgnoreCase))
                    {
                        authorization = header["Authorization:".Length..].Trim();
                    }
                }

                LanSharingResponse response = await CreateResponseAsync(requestLine, authorization, cancellationToken);
                byte[] body = Encoding.UTF8.GetBytes(response.Body);
                string head = $"HTTP/1.1 {response.Status} {response.Reason}\r\nContent-Type: {response.ContentType}; charset=utf-8\r\n"
                    + $"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(head), cancellationToken);
                await stream.WriteAsync(body, cancellationToken);
            }
            catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
            {
                // The client went away or the server stopped.
            }
        }
    }

    private async Task<LanSharingResponse> CreateResponseAsync(string? requestLine, string? authorization, CancellationToken cancellationToken)
    {
        string[] parts = requestLine?.Split(' ') ?? Array.Empty<string>();
        if (parts.Length < 2)
        {
            return LanSharingResponse.Text(400, "Bad Request", "text/plain", "Bad request");
        }

        string? token = Token;
        if (token == null || !string.Equals(authorization, "Bearer " + token, StringComparison.Ordinal))
        {
            return LanSharingResponse.Text(401, "Unauthorized", "text/plain", "Unauthorized");
        }

        try
        {
            LanSharingResponse? response = await _authorizedRequestHandler(new LanSharingRequest(parts[1].Split('?')[0]), cancellationToken);
            return response ?? LanSharingResponse.Text(404, "Not Found", "text/plain", "Not found");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return LanSharingResponse.Text(500, "Internal Server Error", "text/plain", $"{_featureName} failed");
        }
    }

    public void Dispose() => Stop();
}
