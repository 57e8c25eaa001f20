/*
 * Looks up the addresses of a multicast DNS name by querying every usable network interface in
 * parallel. ResolveAsync picks interfaces that are up, not loopback and multicast-capable. For
 * each, it starts an IPv4 A query, an IPv6 AAAA query, or both, depending on which unicast
 * addresses that interface carries. Each QueryAsync owns its own socket, sends one hand-built
 * packet and gathers answers until the timeout or cancellation. The results are then merged, with
 * duplicates dropped and first-seen order kept.
 */
using System.Net;
using System.Net.Sockets;

namespace DorreRel.Platform.Windows;

/// <summary>
/// Resolves a <c>.local</c> name by sending one mDNS question, asking for a
/// unicast reply, on every multicast-capable interface that is up, and
/// collecting the A and AAAA answers.
/// </summary>
public static class MdnsResolver
{
    private static readonly IPAddress MdnsIPv4 = IPAddress.Parse("224.0.0.251");
    private static readonly IPAddress MdnsIPv6 = IPAddress.Parse("ff02::fb");
    private const int MdnsPort = 5353;
    /// <summary>
    /// 0x8001 is class IN, value 1, with the high bit 0x8000 set.
    /// </summary>
    private const ushort TypeA = 1, TypeAaaa = 28, ClassInUnicast = 0x8001;

    /// <param name="host">Host to resolve, e.g. <c>device.local</c>.</param>
    public static async Task<IReadOnlyList<IPAddress>> ResolveAsync(
        string host, TimeSpan timeout, CancellationToken ct = default)
    {
        // A trailing dot, as in device.local., is dropped. Since BuildQuery skips empty labels
        // anyway, both forms produce the same packet.
        var name = host.TrimEnd('.');
        var results = new List<IPAddress>();
        // Deduplication uses the text form, which includes any scope id. The same link-local IPv6
        // address seen on two interfaces, such as fe80::1%3 and fe80::1%5, is kept once per
        // interface.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var queries = new List<Task<IReadOnlyList<IPAddress>>>();
        foreach (var (_, props) in EnumerateMulticastInterfaces())
        {
            var v4 = props.UnicastAddresses.Any(
                a => a.Address.AddressFamily == AddressFamily.InterNetwork);
            var v6 = props.UnicastAddresses.Any(
                a => a.Address.AddressFamily == AddressFamily.InterNetworkV6);
            if (v4)
            {
                var index = GetInterfaceIndex(props, AddressFamily.InterNetwork);
                // -1 means the index could not be read, so this family is skipped for this
                // interface.
                if (index >= 0)
                    queries.Add(QueryAsync(AddressFamily.InterNetwork, index, name,
                                           timeout, ct));
            }
            if (v6)
            {
                var index = GetInterfaceIndex(props, AddressFamily.InterNetworkV6);
                if (index >= 0)
                    queries.Add(QueryAsync(AddressFamily.InterNetworkV6, index, name,
                                           timeout, ct));
            }
        }
        try
        {
            // All queries run at once, so the total wait is about one timeout rather than one per
            // interface.
            foreach (var ip in (await Task.WhenAll(queries).ConfigureAwait(false))
                         .SelectMany(x => x))
            {
                if (seen.Add(ip.ToString())) results.Add(ip);
            }
        }
        catch { }
        // An empty list means no answer arrived in time; no exception reaches the caller.
        return results;
    }

    private static IEnumerable<(System.Net.NetworkInformation.NetworkInterface Nic,
                                System.Net.NetworkInformation.IPInterfaceProperties Props)>
        EnumerateMulticastInterfaces()
    {
        foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus !=
                    System.Net.NetworkInformation.OperationalStatus.Up ||
                nic.NetworkInterfaceType ==
                    System.Net.NetworkInformation.NetworkInterfaceType.Loopback ||
                !nic.SupportsMulticast)
                continue;
            System.Net.NetworkInformation.IPInterfaceProperties props;
            // An interface whose properties can't be read is skipped rather than failing the whole
            // lookup.
            try { props = nic.GetIPProperties(); }
            catch { continue; }
            yield return (nic, props);
        }
    }

    private static int GetInterfaceIndex(
        System.Net.NetworkInformation.IPInterfaceProperties props, AddressFamily family)
    {
        try
        {
            // Null properties, for an interface without that protocol, also map to -1.
            return family == AddressFamily.InterNetwork
                ? props.GetIPv4Properties()?.Index ?? -1
                : props.GetIPv6Properties()?.Index ?? -1;
        }
        catch { return -1; }
    }

    private static async Task<IReadOnlyList<IPAddress>> QueryAsync(
        AddressFamily family, int interfaceIndex, string name, TimeSpan timeout,
        CancellationToken ct)
    {
        var found = new List<IPAddress>();
        Socket? socket = null;
        try
        {
            socket = new Socket(family, SocketType.Dgram, ProtocolType.Udp);
            socket.SetSocketOption(SocketOptionLevel.Socket,
                                   SocketOptionName.ReuseAddress, true);
            // Bind an ephemeral port; unicast replies come back here.
            socket.Bind(new IPEndPoint(family == AddressFamily.InterNetwork
                                           ? IPAddress.Any : IPAddress.IPv6Any, 0));
            // Pin outbound multicast to this interface.
            if (family == AddressFamily.InterNetwork)
                socket.SetSocketOption(SocketOptionLevel.IP,
                                       SocketOptionName.MulticastInterface,
                                       IPAddress.HostToNetworkOrder(interfaceIndex));
            else
                socket.SetSocketOption(SocketOptionLevel.IPv6,
                                       SocketOptionName.MulticastInterface, interfaceIndex);

            var dest = new IPEndPoint(family == AddressFamily.InterNetwork
                                          ? MdnsIPv4 : MdnsIPv6, MdnsPort);
            var type = family == AddressFamily.InterNetwork ? TypeA : TypeAaaa;
            var query = BuildQuery(name, type);
            // Only this single question is sent, with no resend. A lost packet therefore leaves
            // this interface's result empty.
            await socket.SendToAsync(query, SocketFlags.None, dest, ct).ConfigureAwait(false);

            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timeout starts after the send. Caller cancellation can end the wait sooner
            // through the linked token.
            deadline.CancelAfter(timeout);
            var buffer = new byte[2048];
            // Reading continues after the first answer, so replies from several responders inside
            // the window are all collected.
            while (!deadline.IsCancellationRequested)
            {
                SocketReceiveFromResult received;
                try
                {
                    EndPoint any = new IPEndPoint(
                        family == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any, 0);
                    received = await socket.ReceiveFromAsync(buffer, SocketFlags.None, any,
                                                             deadline.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { break; }
                catch (SocketException) { break; }
                // The interface index travels along so link-local IPv6 answers get a scope they
                // can be reached through.
                ParseAnswers(buffer.AsSpan(0, received.ReceivedBytes), name, interfaceIndex, found);
            }
        }
        catch { }
        finally { socket?.Dispose(); }
        // A failure in setup or sending returns whatever was collected before it, which may be
        // nothing.
        return found;
    }

    private static byte[] BuildQuery(string name, ushort qtype)
    {
        using var ms = new MemoryStream();
        // Header bytes are ID, flags and four big-endian 16-bit counts; bytes 4 and 5 hold the
        // question count.
        Span<byte> header = stackalloc byte[12];
        header[5] = 1; // QDCOUNT = 1; every other field zero.
        ms.Write(header);
        // Each label is written as a length byte followed by its ASCII bytes. For device.local
        // this gives 6, "device", 5, "local", then the terminating 0.
        foreach (var label in name.Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            var bytes = System.Text.Encoding.ASCII.GetBytes(label);
            ms.WriteByte((byte)bytes.Length);
            ms.Write(bytes);
        }
        ms.WriteByte(0);
        // Type and class are written big-endian, so TypeAaaa, 28, becomes 0x00 0x1C.
        ms.WriteByte((byte)(qtype >> 8));
        ms.WriteByte((byte)(qtype & 0xff));
        ms.WriteByte((byte)(ClassInUnicast >> 8)); // QU bit: ask for a unicast reply.
        ms.WriteByte((byte)(ClassInUnicast & 0xff));
        return ms.ToArray();
    }

    private static void ParseAnswers(ReadOnlySpan<byte> msg, string wantName,
                                     int interfaceIndex, List<IPAddress> found)
    {
        try
        {
            // Anything shorter than the 12-byte header is ignored.
            if (msg.Length < 12) return;
            // Question and answer counts are big-endian 16-bit fields at bytes 4–5 and 6–7.
            var qdcount = (msg[4] << 8) | msg[5];
            var ancount = (msg[6] << 8) | msg[7];
            var offset = 12;
            // Questions echoed in a reply are stepped over: the name, then a 2-byte type and a
            // 2-byte class.
            for (var i = 0; i < qdcount; i++)
            {
                offset = SkipName(msg, offset);
                offset += 4; // qtype + qclass
            }
            for (var i = 0; i < ancount && offset < msg.Length; i++)
            {
                offset = SkipName(msg, offset);
                // After its name, each record has type (2 bytes), class (2), TTL (4) and data
                // length (2). A truncated record stops parsing but keeps the answers already
                // added.
                if (offset + 10 > msg.Length) return;
                var type = (msg[offset] << 8) | msg[offset + 1];
                var rdlength = (msg[offset + 8] << 8) | msg[offset + 9];
                offset += 10;
                if (offset + rdlength > msg.Length) return;
                // Only records whose data length fits the address family are taken. Other record
                // types are skipped by adding rdlength.
                if (type == TypeA && rdlength == 4)
                {
                    found.Add(new IPAddress(msg.Slice(offset, 4).ToArray()));
                }
                else if (type == TypeAaaa && rdlength == 16)
                {
                    var addr = new IPAddress(msg.Slice(offset, 16).ToArray());
                    // A link-local address needs a zone to be usable, so the receiving interface
                    // index becomes its scope id, for example fe80::1%12.
                    if (addr.IsIPv6LinkLocal) addr.ScopeId = interfaceIndex;
                    found.Add(addr);
                }
                offset += rdlength;
            }
        }
        catch { }
    }

    /// <summary>
    /// Returns the offset just past a name. A zero byte ends a run of labels, and a byte with both
    /// top bits set starts a 2-byte compression pointer, which also ends the name since the pointer
    /// is not followed.
    /// </summary>
    private static int SkipName(ReadOnlySpan<byte> msg, int offset)
    {
        while (offset < msg.Length)
        {
            var len = msg[offset];
            if (len == 0) return offset + 1;
            if ((len & 0xC0) == 0xC0) return offset + 2;
            // A label of length n takes n+1 bytes. Running past the end returns an offset at or
            // beyond msg.Length, which the callers' bounds checks stop.
            offset += 1 + len;
        }
        return offset;
    }
}
