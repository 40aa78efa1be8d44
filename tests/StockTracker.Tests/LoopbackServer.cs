using System.Net;
using System.Net.Sockets;
using System.Text;

namespace StockTracker.Tests;

/// <summary>
/// A test HTTP server on 127.0.0.1 that answers every request through the given handler and
/// records the requests it received.
/// </summary>
public sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<HttpListenerRequest, (int Status, string Body)> _handler;

    public LoopbackServer(Func<HttpListenerRequest, (int Status, string Body)> handler)
    {
        _handler = handler;
        // Binding a TcpListener to port 0 makes the OS pick a free port; it is stopped at once so
        // that HttpListener can listen on the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }

    public List<(string Url, WebHeaderCollection Headers)> Requests { get; } = new();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose stops the listener; the filter treats only that
            // case as the end of the loop, and other exceptions are not caught here.
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            // Requests is locked while it is added to; the entry is recorded before the handler
            // runs.
            lock (Requests)
            {
                Requests.Add((context.Request.Url!.PathAndQuery, (WebHeaderCollection)context.Request.Headers));
            }

            var (status, body) = _handler(context.Request);
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            // The length is the UTF-8 byte count, which differs from the string length for
            // non-ASCII bodies.
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
    }
}
