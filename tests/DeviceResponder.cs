/*
 * Serves canned JSON over TLS on a loopback port chosen by the OS. The constructor builds a
 * certificate, starts the listener and launches an accept loop that hands each connection to its
 * own ServeAsync task. That task reads one request, records the first two tokens of its request
 * line and answers from Bodies. Tests read Requests to get a copy of what arrived, and Dispose
 * cancels the loop and stops the listener.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace DorreRel.Tests;

/// <summary>
/// Test helper: an HTTPS responder on 127.0.0.1 with a self-signed certificate. It answers each
/// request "METHOD /path" with the JSON body set for it in <see cref="Bodies"/> (404 otherwise),
/// records the request line and closes the connection.
/// </summary>
internal sealed class DeviceResponder : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly X509Certificate2 _certificate;
    private readonly CancellationTokenSource _cts = new();
    private readonly List<string> _requests = new();

    public DeviceResponder()
    {
        // The certificate is valid from a day before creation to a day after, so it is already in
        // force when the first client connects.
        var request = new CertificateRequest("CN=127.0.0.1", ECDsa.Create(), HashAlgorithmName.SHA256);
        _certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        _listener.Start();
        // The accept loop is started without being awaited. The listener is already running by
        // then, so BaseUrl reports the real port as soon as the constructor returns.
        _ = AcceptAsync();
    }

    public string BaseUrl => "https://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port;

    public Dictionary<string, string> Bodies { get; } = new();

    public IReadOnlyList<string> Requests
    {
        // ServeAsync tasks add to the list under the same lock from other threads, so callers get
        // a snapshot rather than the live list.
        get { lock (_requests) return _requests.ToList(); }
    }

    private async Task AcceptAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient client;
            // Cancellation or Stop makes the accept call throw, which ends the loop.
            try { client = await _listener.AcceptTcpClientAsync(_cts.Token); }
            catch { return; }
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        try
        {
            await using var ssl = new SslStream(client.GetStream());
            await ssl.AuthenticateAsServerAsync(_certificate);
            // leaveOpen leaves disposal of the SslStream to its own await using.
            using var reader = new StreamReader(ssl, Encoding.UTF8, false, 1024, leaveOpen: true);
            var requestLine = await reader.ReadLineAsync() ?? string.Empty;
            var contentLength = 0;
            // Headers are read up to the blank line or the end of the stream. A Content-Length
            // value that int.Parse rejects throws into the catch, and the client then gets no
            // reply.
            for (var header = await reader.ReadLineAsync(); !string.IsNullOrEmpty(header); header = await reader.ReadLineAsync())
            {
                if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    contentLength = int.Parse(header["Content-Length:".Length..].Trim());
            }
            // The body is read and discarded so that the whole request is consumed before the
            // reply is written.
            if (contentLength > 0) await reader.ReadBlockAsync(new char[contentLength], 0, contentLength);

            // For "PUT /api/updates HTTP/1.1" the key is "PUT /api/updates", and an empty request
            // line gives an empty key. Every key is recorded, including those that end up with a
            // 404.
            var key = string.Join(' ', requestLine.Split(' ').Take(2));
            lock (_requests) _requests.Add(key);
            var body = Bodies.TryGetValue(key, out var found) ? Encoding.UTF8.GetBytes(found) : null;
            // Connection: close matches the disposal of the client when the method returns.
            var head = $"HTTP/1.1 {(body is null ? "404 Not Found" : "200 OK")}\r\nContent-Type: application/json\r\n" +
                       $"Content-Length: {body?.Length ?? 0}\r\nConnection: close\r\n\r\n";
            await ssl.WriteAsync(Encoding.ASCII.GetBytes(head));
            await ssl.WriteAsync(body ?? Array.Empty<byte>());
            await ssl.FlushAsync();
        }
        catch
        {
            // A client that only checks the certificate hangs up without a request.
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _listener.Stop();
    }
}
