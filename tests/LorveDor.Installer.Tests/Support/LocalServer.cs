using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace LorveDor.Installer.Tests.Support;

public sealed record LocalRequest(string Method, string Target, IReadOnlyDictionary<string, string> Headers)
{
    public string Path => Target.Split('?')[0];
    public string Query => Target.Contains('?') ? Target[(Target.IndexOf('?') + 1)..] : string.Empty;
}

public sealed record LocalResponse(int Status, byte[] Body, IReadOnlyDictionary<string, string>? Headers = null)
{
    public static LocalResponse Text(string body, int status = 200) => new(status, Encoding.UTF8.GetBytes(body));

    /// <summary>
    /// Serves the bytes, honouring a "Range: bytes=a-b" request with 206 and Content-Range.
    /// </summary>
    public static LocalResponse File(byte[] content, LocalRequest request)
    {
        // The name is lower-case because ServeAsync lowercases every header name.
        if (!request.Headers.TryGetValue("range", out var range))
        {
            return new(200, content);
        }

        // Needs both bounds, as in "bytes=a-b". For 10 bytes and "bytes=4-99", the end is clamped
        // to 9, giving 6 bytes and "bytes 4-9/10".
        var bounds = range["bytes=".Length..].Split('-');
        var from = int.Parse(bounds[0]);
        var to = Math.Min(int.Parse(bounds[1]), content.Length - 1);
        return new(206, content[from..(to + 1)], new Dictionary<string, string>
        {
            ["Content-Range"] = $"bytes {from}-{to}/{content.Length}",
        });
    }
}

/// <summary>
/// A small HTTP/1.1 server on 127.0.0.1 for the tests. The handler's null answer drops the
/// connection without a reply.
/// </summary>
public sealed class LocalServer : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS choose a free port; BaseUri reads it back.
    /// </summary>
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    private readonly Func<LocalRequest, LocalResponse?> handler;
    private readonly CancellationTokenSource stop = new();

    public LocalServer(Func<LocalRequest, LocalResponse?> handler)
    {
        this.handler = handler;
        listener.Start();
        _ = AcceptAsync();
    }

    public Uri BaseUri => new($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/");

    public ConcurrentQueue<LocalRequest> Requests { get; } = new();

    public IEnumerable<LocalRequest> RequestsTo(string path) => Requests.Where(r => r.Path == path);

    private async Task AcceptAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(stop.Token);
            }
            catch
            {
                // Dispose cancels and stops the listener, which makes this await throw and ends
                // the loop.
                return;
            }

            // Each connection is served on its own task so one slow client cannot hold up
            // accepting.
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                var requestLine = (await reader.ReadLineAsync())?.Split(' ');
                // The request line must have exactly three parts, method, target and version, or
                // the connection closes with no reply.
                if (requestLine is not { Length: 3 })
                {
                    return;
                }

                var headers = new Dictionary<string, string>();
                // Headers are read up to the first blank line; each header line must contain a
                // colon. Any request body is never read.
                for (var line = await reader.ReadLineAsync(); !string.IsNullOrEmpty(line); line = await reader.ReadLineAsync())
                {
                    var colon = line.IndexOf(':');
                    // A repeated header keeps its last value.
                    headers[line[..colon].Trim().ToLowerInvariant()] = line[(colon + 1)..].Trim();
                }

                var request = new LocalRequest(requestLine[0], requestLine[1], headers);
                // Recorded before the handler runs, so even dropped requests can be seen.
                Requests.Enqueue(request);
                var response = handler(request);
                if (response is null)
                {
                    // A zero linger closes the socket with a reset instead of a normal close, so
                    // the client sees a failed connection.
                    client.Client.LingerState = new LingerOption(true, 0);
                    return;
                }

                // One response per connection: Content-Length comes from the body and the server
                // closes afterwards.
                var head = new StringBuilder($"HTTP/1.1 {response.Status} X\r\nContent-Length: {response.Body.Length}\r\nConnection: close\r\n");
                foreach (var header in response.Headers ?? new Dictionary<string, string>())
                {
                    head.Append($"{header.Key}: {header.Value}\r\n");
                }

                await stream.WriteAsync(Encoding.ASCII.GetBytes(head.Append("\r\n").ToString()));
                await stream.WriteAsync(response.Body);
            }
            catch (IOException)
            {
            }
        }
    }

    public void Dispose()
    {
        stop.Cancel();
        listener.Stop();
    }
}
