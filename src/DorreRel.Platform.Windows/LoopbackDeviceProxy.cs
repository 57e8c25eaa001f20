/*
 * Relays TCP traffic between clients on a loopback port and one fixed remote endpoint. Start binds
 * a listener to port 0 on the loopback address, reads back the port the OS chose into Port, and
 * launches the accept loop without awaiting it. Each accepted client gets its own background
 * session. That session opens an upstream socket, optionally bound to a source address, and pumps
 * bytes in both directions. Dispose cancels the shared token and stops the listener, which ends
 * the accept loop and cancels in-flight connects and copies.
 */
using System.Net;
using System.Net.Sockets;

namespace DorreRel.Platform.Windows;

/// <summary>
/// Forwards TCP connections accepted on an ephemeral loopback port to a fixed
/// <see cref="IPEndPoint"/>.
/// </summary>
internal sealed class LoopbackDeviceProxy : IDisposable
{
    private readonly IPEndPoint _target;
    private readonly IPAddress? _source;
    private readonly TcpListener _listener;

    public int Port { get; }

    /// <summary>
    /// Shared by the accept loop and every session, so cancelling it in Dispose stops all of them
    /// at once.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    private LoopbackDeviceProxy(IPEndPoint target, IPAddress? source,
                                TcpListener listener, int port)
    {
        _target = target;
        _source = source;
        _listener = listener;
        Port = port;
    }

    /// <param name="source">Optional local address to bind the upstream
    /// connection to.</param>
    public static LoopbackDeviceProxy Start(IPEndPoint target, IPAddress? source = null)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 asked the OS for any free port, so the real number is only known from the bound
        // endpoint.
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var proxy = new LoopbackDeviceProxy(target, source, listener, port);
        // Nothing awaits this task; the loop ends itself on the first accept failure.
        _ = proxy.AcceptLoopAsync();
        return proxy;
    }

    private async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient inbound;
            try
            {
                inbound = await _listener.AcceptTcpClientAsync(_cts.Token)
                    .ConfigureAwait(false);
            }
            catch
            {
                // Cancellation or a stopped listener throws here, and any failure ends the loop
                // for good, so no further clients are accepted.
                break;
            }
            // Not awaited, so one long session never delays accepting the next client.
            _ = HandleAsync(inbound);
        }
    }

    private async Task HandleAsync(TcpClient inbound)
    {
        using var _ = inbound;
        using var upstream = new Socket(_target.AddressFamily, SocketType.Stream,
                                        ProtocolType.Tcp);
        try
        {
            // Source the upstream connection from the given local address when it
            // matches the target's address family.
            if (_source != null &&
                _source.AddressFamily == _target.AddressFamily)
            {
                // Port 0 lets the OS pick the local port; only the source address is fixed.
                upstream.Bind(new IPEndPoint(_source, 0));
            }
            await upstream.ConnectAsync(_target, _cts.Token).ConfigureAwait(false);
            // ownsSocket is false because upstream is already disposed by its own using
            // declaration.
            using var upstreamStream = new NetworkStream(upstream, ownsSocket: false);
            using var inboundStream = inbound.GetStream();
            // Whichever way this copy ends, the upstream send side is half-closed. The device then
            // sees end of stream while the reverse direction keeps running.
            var toDevice = inboundStream.CopyToAsync(upstreamStream, _cts.Token)
                .ContinueWith(_ => upstream.Shutdown(SocketShutdown.Send), TaskScheduler.Default);
            var toClient = upstreamStream.CopyToAsync(inboundStream, _cts.Token)
                .ContinueWith(_ => inbound.Client.Shutdown(SocketShutdown.Send), TaskScheduler.Default);
            // Returns only once both directions have finished and both half-closes have run. A
            // throw from either Shutdown faults its task and lands in the catch below.
            await Task.WhenAll(toDevice, toClient).ConfigureAwait(false);
        }
        catch
        {
            // A failed connect or a closed side ends this session.
        }
    }

    public void Dispose()
    {
        try { _cts.Cancel(); } catch { }
        try { _listener.Stop(); } catch { }
        _cts.Dispose();
    }
}
