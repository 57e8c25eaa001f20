/*
 * Manages this Windows PC's connections to an FL5 device. It finds the device through mDNS and DNS
 * and confirms each candidate by reading its /api/getNetwork JSON. It joins or leaves the device's
 * access point and other Wi-Fi networks by running netsh, and reads or writes device settings over
 * HTTPS. Every request goes through connect callbacks that try all resolved addresses at once and
 * bind a local source address on the target's subnet. The base URL is picked from shared state in
 * this order: the Wi-Fi proxy, the session proxy, the session target, then the .local name. Each
 * host change is written to a journal through SaveJournal so that RestorePendingHostChanges can
 * undo it later, and internet sharing needs CheckInternetProvisioningAsync to succeed before
 * StartIcsAsync will act.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using DorreRel.Core.Abstractions;
using DorreRel.Core.Models;
using DorreRel.Platform.Windows.Networking;

namespace DorreRel.Platform.Windows;

/// <summary>
/// Windows implementation of the FL5 connection manager: finds the device over the wire or mDNS,
/// joins its Wi-Fi access point through netsh, reads and writes its settings over HTTPS and can share
/// this PC's internet connection with it. Every host change is journalled so it can be undone later.
/// </summary>
public sealed class WindowsFl5ConnectionManager : IFl5ConnectionManager
{
    /// <summary>
    /// Because the name ends in ".local", GatherCandidatesAsync and ResolveWithRetryAsync ask
    /// MdnsResolver for it before they try regular DNS.
    /// </summary>
    private const string WiredHost = "ralvalin5.local"; // the device's mDNS name
    private const string WiredBaseUrl = "https://ralvalin5.local"; // HTTPS only, no plaintext fallback
    /// <summary>
    /// SSIDs that start with this prefix are the only ones ScanForFl5ApAsync reports. They are left
    /// out of the host and device-only lists in the Wi-Fi scan merge. The prefix is also used as
    /// the SSID when the device's AP config reports none.
    /// </summary>
    private const string Fl5ApSsidPrefix = "Ralvalin5";

    /// <summary>
    /// This client owns the shared handler, and _slowHttp reuses that handler and its connection
    /// pool. Its ConnectCallback tries every candidate address at once and binds a source address
    /// on a matching subnet.
    /// </summary>
    private readonly HttpClient _http; // short timeouts: quick reachability probes
    private readonly HttpClient _strictHttp; // pin-enforcing client used to push new STA credentials (/api/wifiChange)
                                             // when the active device link isn't a direct-cable one
    private readonly HttpClient _slowHttp; // whole-request budget (a remote update check can take a while)
    /// <summary>
    /// Its connect callback, FreshConnectAsync, never reads or writes _lastGoodAddress. Discovery
    /// probes of the seed names therefore leave alone the address that the other clients reuse.
    /// </summary>
    private readonly HttpClient _discovery; // fresh connection per request, no cached address

    /// <summary>
    /// Holds the last address confirmed to be a device. ResolveDeviceAddressAsync,
    /// ProbeSessionLinkAsync and HappyEyeballsConnectAsync read it without a lock, which is why it
    /// is volatile. It is cleared whenever host routing may have changed (sharing started or
    /// stopped, host Wi-Fi joined or restored, a new session target), so the next connection
    /// resolves the name again.
    /// </summary>
    private volatile IPAddress? _lastGoodAddress;

    /// <summary>
    /// Set to the device AP's SSID and journalled just before netsh adds the profile. If the run is
    /// interrupted between that add and LeaveFl5ApAsync, RestorePendingHostChanges can still find
    /// the profile and delete it.
    /// </summary>
    private string? _tempWifiProfile; // profile name we added

    /// <summary>
    /// EstablishWifiDeviceUrlAsync replaces this whenever it finds an endpoint; LeaveFl5ApAsync and
    /// JoinHostToWifiAsync dispose it. While _wifiDeviceBaseUrl is set, GetDeviceTrustAsync reports
    /// Direct and CurrentDeviceBaseUrl sends every request through this proxy.
    /// </summary>
    private LoopbackDeviceProxy? _wifiProxy; // wifi-join device connection (null when not joined this way)
    private volatile string? _wifiDeviceBaseUrl; // e.g. https://127.0.0.1:54321
    /// <summary>
    /// Created only for a literal IPv4 session target that lies inside the subnet of one of the
    /// host's addresses; see EstablishSessionProxyIfNeeded.
    /// </summary>
    private LoopbackDeviceProxy? _sessionProxy; // session device connection bound to the matching local source address
    private volatile string? _sessionProxyBaseUrl;
    private volatile string? _sessionDeviceBaseUrl; // resolved https://<ip>; wins over the name

    // -- Host internet sharing --
    private string? _icsPublicConnGuid;
    /// <summary>
    /// Set together with _icsPublicConnGuid, and only when CheckInternetProvisioningAsync approves
    /// sharing. StartIcsAsync does nothing unless both are set.
    /// </summary>
    private string? _icsPrivateConnGuid;
    /// <summary>
    /// Holds the settings captured before StartIcsAsync turned sharing on. While it is non-null,
    /// sharing may still be active and must be undone by StopIcsAsync or RestorePendingHostChanges.
    /// The journal stores it as IcsActive plus its two GUIDs.
    /// </summary>
    private IcsManager.IcsSnapshot? _icsSnapshot;
    /// <summary>
    /// The SSID the host was on before the first JoinHostToWifiAsync. Later joins never overwrite
    /// it, and RestoreHostWifiAsync reconnects to it.
    /// </summary>
    private string? _hostPreviousSsid;
    /// <summary>
    /// Set only when JoinHostToWifiAsync had to create a profile because none with that name
    /// existed. Restore therefore deletes only a profile this class added.
    /// </summary>
    private string? _hostAddedProfile;

    // In-step progress for the caller, one line per Wi-Fi phase
    // (profile created, connected, device found).
    public event EventHandler<string>? ProgressChanged;

    /// <summary>
    /// Exceptions from subscribers are swallowed, so a handler that throws cannot abort a netsh or
    /// join step halfway through.
    /// </summary>
    private void Report(string detail)
    {
        try { ProgressChanged?.Invoke(this, detail); } catch { }
    }

    /// <summary>
    /// Records when the last forced native scan started; EnsureFreshScanAsync skips a new scan
    /// until ForcedScanMinInterval has passed since then.
    /// </summary>
    private DateTime _lastForcedScanUtc = DateTime.MinValue;
    /// <summary>
    /// Serialises SaveJournal's writes with the load, restore and save done in
    /// RestorePendingHostChanges, so a save can never land in the middle of a restore.
    /// </summary>
    private readonly object _journalGate = new();

    /// <summary>
    /// Builds three handlers: one shared by _http and _slowHttp, one for discovery that ignores the
    /// address cache, and one for _strictHttp that checks certificates against the key pins. All
    /// three use RequestTimeout as their connect timeout. The connect callbacks also limit each
    /// address to PerAddressConnectTimeout.
    /// </summary>
    public WindowsFl5ConnectionManager()
    {
        var acceptAny = new SocketsHttpHandler
        {
            SslOptions = { RemoteCertificateValidationCallback = (_, _, _, _) => true },
            ConnectTimeout = RequestTimeout,
            ConnectCallback = HappyEyeballsConnectAsync,
        };

        _http = new HttpClient(acceptAny) { Timeout = RequestTimeout };
        // disposeHandler is false because _http already owns the handler; disposing _slowHttp must
        // not close a handler _http still uses. This 60-second client timeout is the only limit
        // CheckDeviceInternetAsync puts on its call.
        _slowHttp = new HttpClient(acceptAny, disposeHandler: false) { Timeout = TimeSpan.FromSeconds(60) };

        var discovery = new SocketsHttpHandler
        {
            SslOptions = { RemoteCertificateValidationCallback = (_, _, _, _) => true },
            ConnectTimeout = RequestTimeout,
            ConnectCallback = FreshConnectAsync,
        };
        _discovery = new HttpClient(discovery) { Timeout = RequestTimeout };

        // Uses the same connect callback as _http, but the TLS handshake succeeds only when the
        // certificate's key is listed in AcceptedDeviceKeyPins.
        var strict = new SocketsHttpHandler
        {
            SslOptions = { RemoteCertificateValidationCallback = (_, cert, _, _) => IsAcceptedDeviceKey(cert) },
            ConnectTimeout = RequestTimeout,
            ConnectCallback = HappyEyeballsConnectAsync,
        };
        _strictHttp = new HttpClient(strict) { Timeout = RequestTimeout };
    }

    /// <summary>
    /// Used by the strict handler's validation callback and by GetDeviceTrustAsync. A missing
    /// certificate, or any failure to wrap it or export its key, counts as not accepted.
    /// Convert.ToHexString produces uppercase hex, and the pin set compares without regard to case.
    /// </summary>
    private static bool IsAcceptedDeviceKey(X509Certificate? cert)
    {
        if (cert is null)
        {
            return false;
        }

        // Pin on the SubjectPublicKeyInfo hash, stable across a certificate re-issue
        // over the same key, rather than the whole cert's raw-data hash.
        try
        {
            using var leaf = new X509Certificate2(cert);
            var pin = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(leaf.PublicKey.ExportSubjectPublicKeyInfo()));
            return AcceptedDeviceKeyPins.Contains(pin);
        }
        catch
        {
            return false;
        }
    }

    public bool IsMock => false;

    /// <summary>
    /// Works in two stages. ResolveDeviceAddressAsync must first confirm that some address is a
    /// device. Then a fresh /api/getNetwork read through the .local name must list an "eth0" entry
    /// with a non-blank address, so a device reachable only over Wi-Fi gives false.
    /// </summary>
    public async Task<bool> ProbeWiredAsync(CancellationToken ct = default)
    {
        if (await ResolveDeviceAddressAsync(ct).ConfigureAwait(false) is null)
        {
            return false;
        }

        var network = await GetJsonAsync<GetNetworkResponse>(WiredBaseUrl + "/api/getNetwork", ct).ConfigureAwait(false);
        return network?.Network?.IpAddresses?.Any(a =>
            string.Equals(a.Name, "eth0", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(a.Address)) ?? false;
    }

    /// <summary>
    /// True as soon as any candidate, cached or freshly resolved, passes the REST check; which
    /// interface answered does not matter.
    /// </summary>
    public async Task<bool> ProbeDevicePresentAsync(CancellationToken ct = default)
    {
        return await ResolveDeviceAddressAsync(ct).ConfigureAwait(false) is not null;
    }

    /// <summary>
    /// Finds the device's address and confirms it's an FL5: the cached address first, otherwise every
    /// address the device name resolves to, verified by the device's own REST API rather than just
    /// "something answered TCP".
    /// </summary>
    private async Task<IPAddress?> ResolveDeviceAddressAsync(CancellationToken ct)
    {
        // The cached address is checked again rather than taken on trust, and a stale one is
        // dropped before resolving again.
        var cached = _lastGoodAddress;
        if (cached is not null && await ProbeAddressIsFl5Async(cached, ct).ConfigureAwait(false))
        {
            return cached;
        }

        _lastGoodAddress = null;

        // Runs up to three rounds. Each round resolves the name again (mDNS, then DNS), probes the
        // candidates in rank order and waits 500 ms before the next round. Cancellation ends the
        // loop and returns null.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            if (ct.IsCancellationRequested)
            {
                return null;
            }

            var candidates = await GatherCandidatesAsync(WiredHost, ct).ConfigureAwait(false);
            var ordered = candidates.OrderBy(AddressScopeRank).ThenBy(a => a.AddressFamily == AddressFamily.InterNetworkV6 ? 0 : 1).ToArray();

            foreach (var addr in ordered)
            {
                if (ct.IsCancellationRequested)
                {
                    return null;
                }

                // IPv6 link-local candidates are not probed one by one; they can only succeed
                // through the name-based check after the loop.
                if (addr.IsIPv6LinkLocal)
                {
                    continue;
                }

                if (await ProbeAddressIsFl5Async(addr, ct).ConfigureAwait(false))
                {
                    _lastGoodAddress = addr;
                    return addr;
                }
            }

            // When no single address answered but the name itself does, the first ranked candidate
            // is returned without being cached, so the next call resolves again.
            if (ordered.Length != 0 && await ProbeHostIsFl5Async(ct).ConfigureAwait(false))
            {
                return ordered[0];
            }

            try
            {
                await Task.Delay(500, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
        }

        return null;
    }

    /// <summary>Confirms "this address is really an FL5" by reading its network block.</summary>
    private async Task<bool> ProbeAddressIsFl5Async(IPAddress address, CancellationToken ct)
    {
        var host = address.AddressFamily == AddressFamily.InterNetworkV6 ? $"[{address}]" : address.ToString();
        var network = await GetJsonAsync<GetNetworkResponse>("https://" + host + "/api/getNetwork", ct).ConfigureAwait(false);
        // Any reply with a non-null "network" object counts. Unlike ReadNetworkAsync, its contents
        // are not checked for an eth0 or wlan0 address.
        return network?.Network is not null;
    }

    private async Task<bool> ProbeHostIsFl5Async(CancellationToken ct)
    {
        var network = await GetJsonAsync<GetNetworkResponse>(WiredBaseUrl + "/api/getNetwork", ct).ConfigureAwait(false);
        return network?.Network is not null;
    }

    /// <summary>
    /// Runs after a join to the device's AP succeeds. On success, every later request that goes
    /// through CurrentDeviceBaseUrl uses a loopback proxy to the endpoint found. If no endpoint is
    /// found or the proxy fails to start, the URL is cleared and requests fall back to the other
    /// base URLs.
    /// </summary>
    private async Task EstablishWifiDeviceUrlAsync(CancellationToken ct)
    {
        try
        {
            var endpoint = await FindWifiDeviceEndpointAsync(ct).ConfigureAwait(false);
            if (endpoint == null)
            {
                _wifiDeviceBaseUrl = null;
                return;
            }

            // Any earlier proxy is disposed before it is replaced, so a repeated join does not
            // leave an old listener running.
            _wifiProxy?.Dispose();
            _wifiProxy = LoopbackDeviceProxy.Start(endpoint, null);
            _wifiDeviceBaseUrl = $"https://127.0.0.1:{_wifiProxy.Port}";
        }
        catch
        {
            _wifiDeviceBaseUrl = null;
        }
    }

    private async Task<IPEndPoint?> FindWifiDeviceEndpointAsync(CancellationToken ct)
    {
        // Runs up to three mDNS rounds of 1.5 s each, 500 ms apart. The first resolved address
        // that accepts TCP on port 443, taken in AddressScopeRank order, wins. A resolver
        // exception counts as an empty answer, so the next round still runs.
        for (var attempt = 0; attempt < 3 && !ct.IsCancellationRequested; attempt++)
        {
            IReadOnlyList<IPAddress> resolved;
            try
            {
                resolved = await MdnsResolver.ResolveAsync(WiredHost, TimeSpan.FromMilliseconds(1500), ct).ConfigureAwait(false);
            }
            catch
            {
                resolved = Array.Empty<IPAddress>();
            }

            foreach (var addr in resolved.OrderBy(AddressScopeRank))
            {
                var ep = new IPEndPoint(addr, 443);
                if (await CanConnectAsync(ep, ct).ConfigureAwait(false))
                {
                    return ep;
                }
            }

            try
            {
                await Task.Delay(500, ct).ConfigureAwait(false);
            }
            catch
            {
                return null;
            }
        }

        return null;
    }

    /// <summary>
    /// Only checks that a TCP handshake completes within PerAddressConnectTimeout. The socket is
    /// closed right after, and any failure or timeout gives false.
    /// </summary>
    private static async Task<bool> CanConnectAsync(IPEndPoint ep, CancellationToken ct)
    {
        using var sock = new Socket(ep.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(PerAddressConnectTimeout);
            await sock.ConnectAsync(ep, cts.Token).ConfigureAwait(false);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// For .local names, up to two mDNS queries (1.2 s each, 250 ms apart) stop at the first
    /// non-empty answer. Plain DNS is then asked as well in every case. A DNS SocketException adds
    /// nothing, and Distinct removes addresses that both resolvers returned.
    /// </summary>
    private static async Task<IReadOnlyList<IPAddress>> GatherCandidatesAsync(string host, CancellationToken ct)
    {
        var list = new List<IPAddress>();

        if (host.EndsWith(".local", StringComparison.OrdinalIgnoreCase))
        {
            for (var attempt = 0; attempt < 2; attempt++)
            {
                var mdns = await MdnsResolver.ResolveAsync(host, TimeSpan.FromMilliseconds(1200), ct).ConfigureAwait(false);
                if (mdns.Count > 0)
                {
                    list.AddRange(mdns);
                    break;
                }

                if (ct.IsCancellationRequested)
                {
                    break;
                }

                try
                {
                    await Task.Delay(250, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        try
        {
            list.AddRange(await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false));
        }
        catch (SocketException)
        {
        }

        return list.Distinct().ToList();
    }

    /// <summary>
    /// Parses netsh's text output. A message about no wireless interface or the service not running
    /// gives false; otherwise there must be at least one "Name :" line, one per adapter. If netsh
    /// itself fails to run, Wi-Fi is reported as enabled.
    /// </summary>
    public async Task<bool> IsWifiEnabledAsync(CancellationToken ct = default)
    {
        try
        {
            var output = await RunNetshAsync("wlan show interfaces", ct).ConfigureAwait(false);
            if (output.IndexOf("no wireless interface", StringComparison.OrdinalIgnoreCase) >= 0 ||
                output.IndexOf("not running", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }

            return Regex.IsMatch(output, @"^\s*Name\s*:", RegexOptions.Multiline);
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// The lookahead split cuts netsh's BSSID listing into one block per "SSID n :" heading, and
    /// each block keeps its heading. Only SSIDs that start with the device prefix and pass
    /// WifiNameValidator are kept. Any failure returns an empty list.
    /// </summary>
    public async Task<IReadOnlyList<WifiNetwork>> ScanForFl5ApAsync(CancellationToken ct = default)
    {
        try
        {
            await EnsureFreshScanAsync(ct).ConfigureAwait(false);
            var output = await RunNetshAsync("wlan show networks mode=bssid", ct).ConfigureAwait(false);
            var networks = new List<WifiNetwork>();

            foreach (var block in Regex.Split(output, @"(?=^\s*SSID\s+\d+\s*:)", RegexOptions.Multiline))
            {
                var ssidMatch = Regex.Match(block, @"^\s*SSID\s+\d+\s*:\s*(.+?)\s*$", RegexOptions.Multiline);
                if (!ssidMatch.Success)
                {
                    continue;
                }

                var ssid = ssidMatch.Groups[1].Value.Trim();
                if (!ssid.StartsWith(Fl5ApSsidPrefix, StringComparison.OrdinalIgnoreCase) || !WifiNameValidator.IsValid(ssid))
                {
                    continue;
                }

                var authMatch = Regex.Match(block, @"^\s*Authentication\s*:\s*(.+?)\s*$", RegexOptions.Multiline);
                // A block with no Authentication line counts as secured; only a value starting
                // with "Open" marks the network as open.
                var secured = !authMatch.Success || !authMatch.Groups[1].Value.Trim().StartsWith("Open", StringComparison.OrdinalIgnoreCase);

                // Only the first BSSID in a block is taken, matched as 17 characters of hex digits
                // and colons, such as "aa:bb:cc:dd:ee:ff".
                var bssidMatch = Regex.Match(block, @"^\s*BSSID\s+\d+\s*:\s*([0-9A-Fa-f:]{17})", RegexOptions.Multiline);
                var bssid = bssidMatch.Success ? bssidMatch.Groups[1].Value.Trim() : null;

                var signalMatch = Regex.Match(block, @"^\s*Signal\s*:\s*(\d+)%", RegexOptions.Multiline);
                // The first percentage in the block is used, or 0 when none is present or it
                // cannot be parsed; "Signal : 82%" gives 82.
                var signal = signalMatch.Success && int.TryParse(signalMatch.Groups[1].Value, out var percent) ? percent : 0;

                networks.Add(new WifiNetwork(ssid, bssid, signal, secured));
            }

            return networks;
        }
        catch
        {
            return Array.Empty<WifiNetwork>();
        }
    }

    /// <summary>
    /// Allows at most one forced scan per ForcedScanMinInterval. The timestamp is set before the
    /// scan starts, so a scan that fails or times out still blocks another for that interval.
    /// Cancellation propagates; other scanner errors are ignored and the callers read netsh's
    /// cached results anyway.
    /// </summary>
    private async Task EnsureFreshScanAsync(CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        if (now - _lastForcedScanUtc < ForcedScanMinInterval)
        {
            return;
        }

        _lastForcedScanUtc = now;
        try
        {
            await NativeWifiScanner.TriggerScanAndWaitAsync(TimeSpan.FromSeconds(4), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Checks the SSID first and then the BSSID, both without regard to case; passing neither gives
    /// false. If netsh fails, the AP is reported as present.
    /// </summary>
    public async Task<bool> IsApPresentAsync(string? ssid, string? bssid, CancellationToken ct = default)
    {
        try
        {
            await EnsureFreshScanAsync(ct).ConfigureAwait(false);
            var output = await RunNetshAsync("wlan show networks mode=bssid", ct).ConfigureAwait(false);

            if (!string.IsNullOrWhiteSpace(ssid))
            {
                foreach (Match match in Regex.Matches(output, @"^\s*SSID\s+\d+\s*:\s*(.+?)\s*$", RegexOptions.Multiline))
                {
                    if (string.Equals(match.Groups[1].Value.Trim(), ssid, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(bssid))
            {
                foreach (Match match in Regex.Matches(output, @"^\s*BSSID\s+\d+\s*:\s*([0-9A-Fa-f:]{17})", RegexOptions.Multiline))
                {
                    if (string.Equals(match.Groups[1].Value.Trim(), bssid, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Returns a BSSID only when the output shows a "connected" state. The first "BSSID :" line
    /// wins, which with several adapters is the first one listed.
    /// </summary>
    public async Task<string?> GetConnectedBssidAsync(CancellationToken ct = default)
    {
        try
        {
            var output = await RunNetshAsync("wlan show interfaces", ct).ConfigureAwait(false);
            if (!Regex.IsMatch(output, @"^\s*State\s*:\s*connected", RegexOptions.IgnoreCase | RegexOptions.Multiline))
            {
                return null;
            }

            var match = Regex.Match(output, @"^\s*BSSID\s*:\s*([0-9A-Fa-f:]{17})", RegexOptions.Multiline);
            return match.Success ? match.Groups[1].Value.Trim() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads from the URL CurrentDeviceBaseUrl picks, so after a join to the device's AP this
    /// request goes through the Wi-Fi proxy.
    /// </summary>
    public async Task<Fl5DeviceNetwork?> GetDeviceNetworkAsync(CancellationToken ct = default)
    {
        try
        {
            return ParseDeviceNetwork(await GetJsonAsync<GetNetworkResponse>(CurrentDeviceBaseUrl() + "/api/getNetwork", ct).ConfigureAwait(false));
        }
        catch
        {
            return null;
        }
    }

    private static Fl5DeviceNetwork? ParseDeviceNetwork(GetNetworkResponse? net)
    {
        var block = net?.Network;
        if (block == null)
        {
            return null;
        }

        var addrs = block.IpAddresses ?? new List<IpAddressEntry>();
        var ethernetAddress = AddressOf("eth0");
        var hasEthernet = ethernetAddress != null;
        var wifiSsid = string.IsNullOrWhiteSpace(block.WifiSsid) ? null : block.WifiSsid.Trim();
        var hasWifi = HasAddress("wlan0");
        if (!hasWifi)
        {
            wifiSsid = null;
        }

        if (!hasEthernet && !hasWifi)
        {
            return null;
        }

        return new Fl5DeviceNetwork(hasEthernet, hasWifi, wifiSsid, ethernetAddress);

        bool HasAddress(string name) =>
            addrs.Any(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(a.Address));

        string? AddressOf(string name) =>
            addrs.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(a.Address))?.Address?.Trim();
    }

    public async Task<IReadOnlyList<Fl5DiscoveredDevice>> DiscoverReachableDevicesAsync(CancellationToken ct = default)
    {
        // Both seed URLs are read in parallel through the discovery client. If both reach the same
        // device, the identity check below removes the duplicate.
        var seeds = await Task.WhenAll(new[] { WiredBaseUrl, "https://ralvalin5" }.Select(async seed =>
            (Seed: seed, Network: await ReadNetworkAsync(seed, ct).ConfigureAwait(false)))).ConfigureAwait(false);

        var devices = new List<Fl5DiscoveredDevice>();
        var seenDevices = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var (seedUrl, network) in seeds)
        {
            if (ct.IsCancellationRequested)
            {
                break;
            }

            var entries = network?.Network?.IpAddresses;
            if (entries == null || entries.Count == 0)
            {
                continue;
            }

            string? eth0 = null;
            string? wlan0 = null;
            foreach (var entry in entries)
            {
                var name = entry.Name?.Trim().ToLowerInvariant() ?? string.Empty;
                var address = entry.Address?.Trim();
                // Only IPv4 entries count, and names containing "ap", "uap" or "soft" are skipped.
                // The first eth* address becomes eth0, and the first wlan*, wifi* or sta* address
                // becomes wlan0.
                if (string.IsNullOrWhiteSpace(address) ||
                    !IPAddress.TryParse(address, out var parsed) ||
                    parsed.AddressFamily != AddressFamily.InterNetwork ||
                    name.Contains("ap") || name.Contains("uap") || name.Contains("soft"))
                {
                    continue;
                }

                if (name.StartsWith("eth"))
                {
                    eth0 ??= address;
                }
                else if (name.StartsWith("wlan") || name.StartsWith("wifi") || name.StartsWith("sta"))
                {
                    wlan0 ??= address;
                }
            }

            // Cannot be null here, because entries were read from this same block above.
            var ssid = string.IsNullOrWhiteSpace(network!.Network!.WifiSsid) ? null : network.Network.WifiSsid.Trim();
            // The identity is the Ethernet address if there is one, otherwise the Wi-Fi address,
            // otherwise the SSID. A second seed that reports the same identity is skipped.
            var id = eth0 ?? wlan0 ?? ssid;
            if (id == null || !seenDevices.Add(id))
            {
                continue;
            }

            var reachable = new List<Fl5DeviceInterface>();
            if (eth0 != null)
            {
                if (IsIPv4LinkLocalText(eth0))
                {
                    reachable.Add(new Fl5DeviceInterface(Fl5InterfaceKind.DirectEthernet, seedUrl, eth0, null, "Direct Ethernet cable", false));
                }
                else
                {
                    var ipUrl = "https://" + eth0;
                    var baseUrl = await ProbeIsFl5Async(ipUrl, ct).ConfigureAwait(false) ? ipUrl : seedUrl;
                    reachable.Add(new Fl5DeviceInterface(Fl5InterfaceKind.NetworkedEthernet, baseUrl, eth0, null, "On your network — Ethernet", true));
                }
            }

            // The Wi-Fi interface is listed only when its own address answers as a device.
            if (wlan0 != null && await ProbeIsFl5Async("https://" + wlan0, ct).ConfigureAwait(false))
            {
                reachable.Add(new Fl5DeviceInterface(Fl5InterfaceKind.Wifi, "https://" + wlan0, wlan0, ssid, ssid == null ? "Wi-Fi" : "Wi-Fi “" + ssid + "”", true));
            }

            // A device with no reachable interface is left out of the result, but its identity
            // stays recorded, so the other seed cannot add it either.
            if (reachable.Count > 0)
            {
                devices.Add(new Fl5DiscoveredDevice(id, reachable));
            }
        }

        return devices;
    }

    private static bool IsIPv4LinkLocalText(string address)
    {
        return IPAddress.TryParse(address, out var parsed) && IsIPv4LinkLocal(parsed);
    }

    /// <summary>
    /// Uses _discovery, so no cached address is involved. It needs a 2xx status, a body that is not
    /// HTML, and an eth0 or wlan0 address found by ParseDeviceNetwork. Anything else gives null,
    /// including a timeout after PerRequestTimeout.
    /// </summary>
    private async Task<GetNetworkResponse?> ReadNetworkAsync(string baseUrl, CancellationToken ct)
    {
        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(PerRequestTimeout);

            using var resp = await _discovery.GetAsync(baseUrl + "/api/getNetwork", timeoutCts.Token).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                return null;
            }

            var body = await resp.Content.ReadAsStringAsync(timeoutCts.Token).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(body) || body.TrimStart().StartsWith('<'))
            {
                return null;
            }

            var parsed = JsonSerializer.Deserialize<GetNetworkResponse>(body, JsonOpts);
            return ParseDeviceNetwork(parsed) is null ? null : parsed;
        }
        catch
        {
            return null;
        }
    }

    private async Task<bool> ProbeIsFl5Async(string baseUrl, CancellationToken ct)
    {
        return await ReadNetworkAsync(baseUrl, ct).ConfigureAwait(false) is not null;
    }

    /// <summary>
    /// Writes an open profile to a temp file, journals it, adds it for all users and connects. It
    /// then waits about 6 s for association and polls the device name up to 25 times, 600 ms apart.
    /// The Wi-Fi proxy is set up only once the device answers. Any exception, including
    /// cancellation, returns false, and the profile stays recorded for LeaveFl5ApAsync.
    /// </summary>
    public async Task<bool> JoinFl5ApAsync(string ssid, CancellationToken ct = default)
    {
        // Open AP (no password): add an open profile, then connect.
        try
        {
            var xml = BuildOpenProfileXml(ssid);
            var path = Path.Combine(Path.GetTempPath(), $"fl5-{Guid.NewGuid():N}.xml");
            await File.WriteAllTextAsync(path, xml, ct).ConfigureAwait(false);
            try
            {
                Report($"Adding a Wi-Fi profile for {ssid}…");
                // The profile is recorded and journalled before netsh adds it, so an interrupted
                // run still leaves a record for deleting it.
                _tempWifiProfile = ssid;
                SaveJournal();
                await RunNetshAsync($"wlan add profile filename=\"{path}\" user=all", ct).ConfigureAwait(false);
                Report($"Asking Windows to join {ssid}…");
                await RunNetshAsync($"wlan connect name={QuoteWlanName(ssid)} ssid={QuoteWlanName(ssid)}", ct).ConfigureAwait(false);
            }
            finally
            {
                // The temp file is deleted whether or not netsh succeeded, and errors from the
                // delete are ignored.
                try { File.Delete(path); } catch { }
            }

            Report("Waiting for Wi-Fi to connect…");
            if (!await WaitForAssociationAsync(ssid, ct).ConfigureAwait(false))
            {
                return false;
            }

            Report("Wi-Fi connected. Waiting for the Ralvalin5 to respond…");
            for (var attempt = 0; attempt < 25; attempt++)
            {
                if (ct.IsCancellationRequested)
                {
                    return false;
                }

                if (await ProbeHostIsFl5Async(ct).ConfigureAwait(false))
                {
                    Report("Ralvalin5 found. Setting up the connection…");
                    await EstablishWifiDeviceUrlAsync(ct).ConfigureAwait(false);
                    return true;
                }

                await Task.Delay(600, ct).ConfigureAwait(false);
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads /api/apConfig through the .local name up to 6 times, 2 s apart, then writes the same
    /// SSID and password back with both enable flags set to true. The returned record holds the
    /// values from before the write, with a blank SSID or password stored as null, so
    /// RestoreApConfigAsync can put the flags back later. The result is null when the read never
    /// succeeds or the write fails.
    /// </summary>
    public async Task<Fl5ApBootstrap?> BootstrapApAsync(CancellationToken ct = default)
    {
        const int MaxAttempts = 6;
        ApConfigResponse? apConfig = null;
        Report("Reading Wi-Fi settings from the Ralvalin5…");
        for (var attempt = 0; attempt < MaxAttempts; attempt++)
        {
            if (ct.IsCancellationRequested)
            {
                return null;
            }

            apConfig = await GetJsonAsync<ApConfigResponse>(WiredBaseUrl + "/api/apConfig", ct).ConfigureAwait(false);
            // The loop stops on the first success or after the last attempt, so no delay follows
            // the final try. The message numbers the next try: after attempt 0 fails it reads "try
            // 2 of 6".
            if (apConfig != null || attempt + 1 >= MaxAttempts)
            {
                break;
            }

            Report($"Still reading Wi-Fi settings from the Ralvalin5… (try {attempt + 2} of {MaxAttempts})");
            try
            {
                await Task.Delay(2000, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
        }

        if (apConfig == null)
        {
            return null;
        }

        var captured = new Fl5ApBootstrap(
            string.IsNullOrWhiteSpace(apConfig.Ssid) ? null : apConfig.Ssid,
            string.IsNullOrWhiteSpace(apConfig.Password) ? null : apConfig.Password,
            apConfig.EnableAp,
            apConfig.EnableSsid);

        Report("Applying settings…");
        // A missing SSID falls back to the device prefix and a missing password to an empty
        // string.
        return await PutApConfigAsync(apConfig.Ssid ?? Fl5ApSsidPrefix, apConfig.Password ?? "", enableSsid: true, enableAp: true, ct).ConfigureAwait(false)
            ? captured
            : null;
    }

    /// <summary>
    /// Connects to the FL5's AP with its password. WPA2-Personal only.
    /// </summary>
    public async Task<bool> JoinFl5ApSecuredAsync(string ssid, string password, string? bssid = null, CancellationToken ct = default)
    {
        try
        {
            // A stale profile from an earlier, aborted wizard run would be reused with ITS old password instead of ours,
            // so it's cleared first either way.
            try
            {
                // Errors here are ignored, including a name that QuoteWlanName rejects; the same
                // name is checked again when the profile is connected.
                await RunNetshAsync($"wlan delete profile name={QuoteWlanName(ssid)}", ct).ConfigureAwait(false);
            }
            catch { }

            // Follows the same sequence as JoinFl5ApAsync, but the profile is WPA2-PSK with AES
            // and carries the passphrase.
            var xml = BuildSecuredProfileXml(ssid, password, bssid);
            var path = Path.Combine(Path.GetTempPath(), $"fl5-{Guid.NewGuid():N}.xml");
            await File.WriteAllTextAsync(path, xml, ct).ConfigureAwait(false);
            try
            {
                Report($"Adding a secured Wi-Fi profile for {ssid}…");
                _tempWifiProfile = ssid;
                SaveJournal();
                await RunNetshAsync($"wlan add profile filename=\"{path}\" user=all", ct).ConfigureAwait(false);
                Report($"Asking Windows to join {ssid}…");
                await RunNetshAsync($"wlan connect name={QuoteWlanName(ssid)} ssid={QuoteWlanName(ssid)}", ct).ConfigureAwait(false);
            }
            finally
            {
                try { File.Delete(path); } catch { }
            }

            Report("Waiting for Wi-Fi to connect…");
            if (!await WaitForAssociationAsync(ssid, ct).ConfigureAwait(false))
            {
                return false;
            }

            Report("Wi-Fi connected. Waiting for the Ralvalin5 to respond…");
            for (var attempt = 0; attempt < 25; attempt++)
            {
                if (ct.IsCancellationRequested)
                {
                    return false;
                }

                if (await ProbeHostIsFl5Async(ct).ConfigureAwait(false))
                {
                    Report("Ralvalin5 found. Setting up the connection…");
                    await EstablishWifiDeviceUrlAsync(ct).ConfigureAwait(false);
                    return true;
                }

                await Task.Delay(600, ct).ConfigureAwait(false);
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the current AP config and writes it back with only the two flags changed; SSID and
    /// password are kept as the device reports them. A failed read, or any exception, leaves the
    /// device unchanged and reports nothing.
    /// </summary>
    public async Task RestoreApConfigAsync(bool enableAp, bool enableSsid, CancellationToken ct = default)
    {
        try
        {
            var current = await GetJsonAsync<ApConfigResponse>(WiredBaseUrl + "/api/apConfig", ct).ConfigureAwait(false);
            if (current == null)
            {
                return;
            }

            await PutApConfigAsync(current.Ssid ?? Fl5ApSsidPrefix, current.Password ?? "", enableSsid, enableAp, ct).ConfigureAwait(false);
        }
        catch { }
    }

    /// <summary>
    /// Always targets the .local name, not CurrentDeviceBaseUrl. Success means a 2xx status; an
    /// exception or the RequestTimeout cancellation gives false.
    /// </summary>
    private async Task<bool> PutApConfigAsync(string ssid, string password, bool enableSsid, bool enableAp, CancellationToken ct)
    {
        var dto = new ApConfigDto { Ssid = ssid, Password = password, EnableSsid = enableSsid, EnableAp = enableAp };
        try
        {
            var body = JsonSerializer.Serialize(dto, JsonOpts);
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(RequestTimeout);
            using var resp = await _http.PutAsync(WiredBaseUrl + "/api/apConfig", content, timeoutCts.Token).ConfigureAwait(false);
            return resp.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Cheap, throwaway reachability check: any HTTP answer counts.</summary>
    public async Task<bool> ProbeDeviceReachableAsync(string baseUrl, CancellationToken ct = default)
    {
        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(PerRequestTimeout);
            // ResponseHeadersRead returns once the headers arrive, without buffering the body. Any
            // status, even 404 or 500, counts as reachable; only a connection, TLS or timeout
            // failure gives false.
            using var resp = await _http.GetAsync(baseUrl, HttpCompletionOption.ResponseHeadersRead, timeoutCts.Token).ConfigureAwait(false);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reachability is checked first, so an unreachable device gives null rather than a snapshot
    /// built from two failed reads. The first value is the host name without ".local". The second
    /// is true when the IP config is missing or not static. Both AP flags default to false when
    /// /api/apConfig fails.
    /// </summary>
    public async Task<Fl5WiredSnapshot?> SnapshotWiredConfigAsync(CancellationToken ct = default)
    {
        if (!(await ProbeDeviceReachableAsync(WiredBaseUrl, ct).ConfigureAwait(false)))
        {
            return null;
        }

        var ipConfig = await GetJsonAsync<IpConfigResponse>(WiredBaseUrl + "/api/ipConfig", ct).ConfigureAwait(false);
        var cfg = ipConfig?.Config;

        var ap = await GetJsonAsync<ApConfigResponse>(WiredBaseUrl + "/api/apConfig", ct).ConfigureAwait(false);
        var ipConfigModel = cfg == null
            ? null
            : new IpConfig(cfg.UseStaticIp, cfg.StaticIp ?? "", cfg.SubnetMaskSlash, cfg.DnsAddress ?? "", cfg.DefaultGateway ?? "");

        return new Fl5WiredSnapshot(
            WiredHost.Replace(".local", string.Empty),
            cfg is null || !cfg.UseStaticIp,
            ipConfigModel,
            ap?.EnableAp ?? false,
            ap?.EnableSsid ?? false
        );
    }

    /// <summary>
    /// Does nothing when the snapshot has no raw IP config. Otherwise it PUTs the five saved fields
    /// back to /api/ipConfig on the .local name and ignores both the status code and any exception.
    /// </summary>
    public async Task RestoreWiredConfigAsync(Fl5WiredSnapshot snapshot, CancellationToken ct = default)
    {
        if (snapshot.RawIpConfig is null)
        {
            return;
        }

        var dto = new IpConfigDto
        {
            UseStaticIp = snapshot.RawIpConfig.UseStaticIp,
            StaticIp = snapshot.RawIpConfig.StaticIp,
            SubnetMaskSlash = snapshot.RawIpConfig.SubnetMaskSlash,
            DnsAddress = snapshot.RawIpConfig.DnsAddress,
            DefaultGateway = snapshot.RawIpConfig.DefaultGateway,
        };

        try
        {
            var body = JsonSerializer.Serialize(dto, JsonOpts);
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(RequestTimeout);
            using var resp = await _http.PutAsync(WiredBaseUrl + "/api/ipConfig", content, timeoutCts.Token).ConfigureAwait(false);
        }
        catch { }
    }

    /// <summary>
    /// The proxies and their URLs are torn down on every call, so requests fall back to the session
    /// or .local URL even when no AP profile was added. Disconnecting and deleting the profile
    /// happen only when a profile was recorded, and that record is cleared and journalled even if
    /// netsh fails.
    /// </summary>
    public async Task LeaveFl5ApAsync(CancellationToken ct = default)
    {
        _wifiProxy?.Dispose();
        _wifiProxy = null;
        _wifiDeviceBaseUrl = null;
        _sessionProxy?.Dispose();
        _sessionProxy = null;
        _sessionProxyBaseUrl = null;

        if (_tempWifiProfile == null)
        {
            return;
        }

        try
        {
            await RunNetshAsync("wlan disconnect", ct).ConfigureAwait(false);
            await RunNetshAsync($"wlan delete profile name={QuoteWlanName(_tempWifiProfile)}", ct).ConfigureAwait(false);
        }
        catch { }
        finally
        {
            _tempWifiProfile = null;
            SaveJournal();
        }
    }

    /// <summary>
    /// Wired and any other method prefer the session proxy, then the session target, then the
    /// .local name. WiFi uses only the Wi-Fi proxy, falling back to the .local name.
    /// </summary>
    public string GetDeviceBaseUrl(ConnectionMethod method) => method switch
    {
        ConnectionMethod.Wired => _sessionProxyBaseUrl ?? _sessionDeviceBaseUrl ?? WiredBaseUrl,
        ConnectionMethod.WiFi => _wifiDeviceBaseUrl ?? WiredBaseUrl,
        _ => _sessionProxyBaseUrl ?? _sessionDeviceBaseUrl ?? WiredBaseUrl,
    };

    /// <summary>
    /// Unlike GetDeviceBaseUrl, the Wi-Fi proxy takes priority over every session URL, so while the
    /// host is joined to the device's AP all device requests use that link.
    /// </summary>
    private string CurrentDeviceBaseUrl()
    {
        return _wifiDeviceBaseUrl ?? _sessionProxyBaseUrl ?? _sessionDeviceBaseUrl ?? WiredBaseUrl;
    }

    /// <summary>
    /// A blank value clears the session target. The address cache and the old proxy are dropped so
    /// the next connection and proxy match the new target.
    /// </summary>
    public void SetSessionDeviceTarget(string? baseUrl)
    {
        _sessionDeviceBaseUrl = string.IsNullOrWhiteSpace(baseUrl) ? null : baseUrl;
        _lastGoodAddress = null;
        _sessionProxy?.Dispose();
        _sessionProxy = null;
        _sessionProxyBaseUrl = null;
        EstablishSessionProxyIfNeeded(_sessionDeviceBaseUrl);
    }

    private void EstablishSessionProxyIfNeeded(string? baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return;
        }

        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
        {
            return;
        }

        if (!IPAddress.TryParse(uri.Host, out var target))
        {
            return;
        }

        var source = SelectSourceForTarget(target);
        if (source == null)
        {
            return;
        }

        try
        {
            // Uri.Port is -1 when the scheme has no default port; 443 is used in that case.
            var port = uri.Port > 0 ? uri.Port : 443;
            _sessionProxy = LoopbackDeviceProxy.Start(new IPEndPoint(target, port), source);
            _sessionProxyBaseUrl = $"https://127.0.0.1:{_sessionProxy.Port}";
        }
        catch
        {
            _sessionProxy = null;
            _sessionProxyBaseUrl = null;
        }
    }

    public async Task<bool> DeviceHasInternetAsync(CancellationToken ct = default)
    {
        try
        {
            var addrs = (await GetJsonAsync<GetNetworkResponse>(CurrentDeviceBaseUrl() + "/api/getNetwork", ct).ConfigureAwait(false))?.Network?.IpAddresses;
            if (addrs == null)
            {
                return false;
            }

            var ethernet = addrs.FirstOrDefault(a =>
                (a.Name ?? string.Empty).StartsWith("eth", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(a.Address));
            if (ethernet != null)
            {
                return IsUplinkAddress(ethernet.Address);
            }

            foreach (var entry in addrs)
            {
                var name = entry.Name?.ToLowerInvariant() ?? string.Empty;
                if (!name.Contains("ap") && !name.Contains("uap") && !name.Contains("soft") && IsUplinkAddress(entry.Address))
                {
                    return true;
                }
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The saved GUIDs are cleared first, so a refusal leaves StartIcsAsync with nothing to enable.
    /// The checks run in order: wired method, IcsPolicy, a host interface that is up and has
    /// internet, then the interface carrying the device link. The public and private GUIDs are
    /// stored only when every check passes.
    /// </summary>
    public async Task<InternetProvisioningCapability> CheckInternetProvisioningAsync(ConnectionMethod method, CancellationToken ct = default)
    {
        _icsPublicConnGuid = null;
        _icsPrivateConnGuid = null;

        if (method != ConnectionMethod.Wired)
        {
            return new InternetProvisioningCapability(false, "Internet sharing only works when the Ralvalin5 is plugged into this PC with an Ethernet cable.", null, true, null);
        }

        var policy = await Task.Run(() => IcsPolicy.Evaluate(), ct).ConfigureAwait(false);
        if (!policy.Allowed)
        {
            return new InternetProvisioningCapability(false, policy.Reason, null, true, null);
        }

        var ifaces = await Task.Run(() => NetworkInterfaceEnumerator.Enumerate(), ct).ConfigureAwait(false);
        var pub = ifaces.FirstOrDefault(i => i.HasInternet && i.IsUp);
        if (pub is null)
        {
            return new InternetProvisioningCapability(false, "This PC has no internet connection to share.", null, true, null);
        }

        // Opens a TCP connection to the session target and reports which host interface carried
        // it. If the connection fails, the exception propagates from here.
        var link = await ProbeSessionLinkAsync(ct).ConfigureAwait(false);
        var privNic = link.Nic;
        var priv = privNic == null ? null : ifaces.FirstOrDefault(i => i.Id == privNic.Id);

        // The device's interface is refused when it is the public one, has internet itself, has a
        // gateway, is wireless, or is a domain network; the first match sets the reason. A device
        // reached over the same adapter as the uplink gets the "also a network connection"
        // message.
        var reason = priv is null
            ? "Couldn't tell which of this PC's connections the Ralvalin5 is plugged into."
            : priv.Id == pub.Id || priv.HasInternet || HasGateway(privNic!)
                ? "The Ralvalin5 is reached through " + priv.Label + ", which is also a network connection, so it can't be shared to. Plug the Ralvalin5 straight into this PC with an Ethernet cable."
                : priv.IsWireless
                    ? "Internet sharing only works when the Ralvalin5 is plugged into this PC with an Ethernet cable."
                    : priv.IsDomainNetwork
                        ? priv.Label + " is a company network, so internet sharing won't be turned on there."
                        : null;

        if (reason != null)
        {
            return new InternetProvisioningCapability(false, reason, null, true, null);
        }

        _icsPublicConnGuid = pub.Id;
        _icsPrivateConnGuid = priv!.Id;
        return new InternetProvisioningCapability(true, null, pub.Label, true, priv.Label);
    }

    /// <summary>
    /// Needs a successful CheckInternetProvisioningAsync first. The prior configuration is captured
    /// and journalled before Enable, so RestorePendingHostChanges can still undo sharing if the run
    /// ends right after enabling. If Enable fails, Disable restores the snapshot, and the journal
    /// entry is cleared only when that restore succeeds.
    /// </summary>
    public async Task<bool> StartIcsAsync(CancellationToken ct = default)
    {
        var pub = _icsPublicConnGuid;
        var priv = _icsPrivateConnGuid;
        if (pub == null || priv == null)
        {
            return false;
        }

        var prior = await Task.Run(() => IcsManager.CaptureCurrent(), ct).ConfigureAwait(false);
        if (prior is null)
        {
            return false;
        }

        _icsSnapshot = prior;
        SaveJournal();

        // Passing CancellationToken.None means cancellation cannot stop Enable or the rollback
        // Disable from being scheduled once the snapshot is journalled.
        var enabled = await Task.Run(() => IcsManager.Enable(pub, priv), CancellationToken.None).ConfigureAwait(false);
        if (enabled is null)
        {
            if (await Task.Run(() => IcsManager.Disable(prior), CancellationToken.None).ConfigureAwait(false))
            {
                _icsSnapshot = null;
                SaveJournal();
            }

            return false;
        }

        // Routing may change once sharing is on, so the cached device address is dropped.
        _lastGoodAddress = null;
        return true;
    }

    /// <summary>
    /// Does nothing when there is no snapshot. If Disable fails, the snapshot and its journal entry
    /// are kept, so a later call or RestorePendingHostChanges can try again.
    /// </summary>
    public async Task StopIcsAsync(CancellationToken ct = default)
    {
        var snapshot = _icsSnapshot;
        if (snapshot is null)
        {
            return;
        }

        if (await Task.Run(() => IcsManager.Disable(snapshot), ct).ConfigureAwait(false))
        {
            _icsSnapshot = null;
            SaveJournal();
        }

        _lastGoodAddress = null;
    }

    /// <summary>
    /// Clearing the credentials (both empty) skips the trust check and uses _http. Otherwise an
    /// Unverified link is refused, Verified switches to the pin-checking client, and Direct keeps
    /// _http. The PUT goes to CurrentDeviceBaseUrl with PerRequestTimeout; cancellation from the
    /// caller or from that timeout propagates, and other failures give false.
    /// </summary>
    public async Task<bool> PushStaWifiAsync(string ssid, string password, CancellationToken ct = default)
    {
        try
        {
            var client = _http;
            if (!string.IsNullOrEmpty(ssid) || !string.IsNullOrEmpty(password))
            {
                var trust = await GetDeviceTrustAsync(ct).ConfigureAwait(false);
                if (trust == DeviceTrust.Unverified)
                {
                    return false;
                }

                if (trust == DeviceTrust.Verified)
                {
                    client = _strictHttp;
                }
            }

            var body = JsonSerializer.Serialize(new StaWifiChangeDto { Ssid = ssid, Password = password });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(PerRequestTimeout);
            using var resp = await client.PutAsync(CurrentDeviceBaseUrl() + "/api/wifiChange", content, timeoutCts.Token).ConfigureAwait(false);
            return resp.IsSuccessStatusCode;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// An active Wi-Fi proxy means the host is joined to the device's own AP, which counts as
    /// Direct without a probe. Otherwise the session link is probed: a direct cable gives Direct, a
    /// pinned certificate gives Verified, and anything else, including a failed probe, gives
    /// Unverified. Cancellation by the caller propagates.
    /// </summary>
    public async Task<DeviceTrust> GetDeviceTrustAsync(CancellationToken ct = default)
    {
        if (_wifiDeviceBaseUrl != null)
        {
            return DeviceTrust.Direct;
        }

        try
        {
            var link = await ProbeSessionLinkAsync(ct).ConfigureAwait(false);
            if (IsDirectCableLink(link.Nic, link.Local, link.Remote))
            {
                return DeviceTrust.Direct;
            }

            return IsAcceptedDeviceKey(link.Certificate) ? DeviceTrust.Verified : DeviceTrust.Unverified;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return DeviceTrust.Unverified;
        }
    }

    /// <summary>
    /// Direct means a non-wireless, non-PPP, non-tunnel, non-loopback interface with no gateway,
    /// where the remote address is link-local or inside the on-link prefix of the local address.
    /// </summary>
    private static bool IsDirectCableLink(NetworkInterface? nic, IPEndPoint? local, IPEndPoint? remote)
    {
        if (nic == null || local == null || remote == null)
        {
            return false;
        }

        if (nic.NetworkInterfaceType is NetworkInterfaceType.Ppp or NetworkInterfaceType.Loopback
            or NetworkInterfaceType.Wireless80211 or NetworkInterfaceType.Tunnel)
        {
            return false;
        }

        IPInterfaceProperties props;
        try
        {
            props = nic.GetIPProperties();
        }
        catch
        {
            return false;
        }

        if (props.GatewayAddresses.Count > 0)
        {
            return false;
        }

        // Dual-mode sockets report IPv4 peers as ::ffff:a.b.c.d; mapping them back lets the IPv4
        // checks below work.
        var remoteAddress = remote.Address.IsIPv4MappedToIPv6 ? remote.Address.MapToIPv4() : remote.Address;
        var localAddress = local.Address.IsIPv4MappedToIPv6 ? local.Address.MapToIPv4() : local.Address;

        if (remoteAddress.IsIPv6LinkLocal)
        {
            return true;
        }

        var remoteBytes = remoteAddress.GetAddressBytes();
        if (remoteAddress.AddressFamily == AddressFamily.InterNetwork && remoteBytes[0] == 169 && remoteBytes[1] == 254)
        {
            return true;
        }

        // Only the unicast entry equal to the connection's local address is used; if none matches,
        // the result is false.
        foreach (var unicast in props.UnicastAddresses)
        {
            if (!unicast.Address.Equals(localAddress))
            {
                continue;
            }

            var maxPrefix = localAddress.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
            var prefix = unicast.PrefixLength;
            // A prefix of 0, or one covering the full width (/32 or /128), leaves no subnet to
            // compare, so it is rejected.
            if (prefix <= 0 || prefix >= maxPrefix)
            {
                return false;
            }

            var localBytes = localAddress.GetAddressBytes();
            if (localBytes.Length != remoteBytes.Length)
            {
                return false;
            }

            for (var bit = 0; bit < prefix; bit++)
            {
                var mask = (byte)(128 >> bit % 8);
                if ((localBytes[bit / 8] & mask) != (remoteBytes[bit / 8] & mask))
                {
                    return false;
                }
            }

            return true;
        }

        return false;
    }

    private static bool HasGateway(NetworkInterface nic)
    {
        try
        {
            return nic.GetIPProperties().GatewayAddresses.Any(g =>
                !g.Address.Equals(IPAddress.Any) && !g.Address.Equals(IPAddress.IPv6Any));
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// The target is the session URL or the .local name. A literal IP is used as it stands;
    /// otherwise the cached address is used, or else a fresh resolution ranked as in
    /// ResolveDeviceAddressAsync. The whole probe shares one PerRequestTimeout budget. If no
    /// candidate connects, ConnectRaceAsync's AggregateException propagates to the caller.
    /// </summary>
    private async Task<(NetworkInterface? Nic, IPEndPoint? Local, IPEndPoint? Remote, X509Certificate2? Certificate)> ProbeSessionLinkAsync(CancellationToken ct)
    {
        if (!Uri.TryCreate(_sessionDeviceBaseUrl ?? WiredBaseUrl, UriKind.Absolute, out var uri))
        {
            return (null, null, null, null);
        }

        var port = uri.Port > 0 ? uri.Port : 443;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(PerRequestTimeout);

        IPAddress[] candidates;
        if (IPAddress.TryParse(uri.Host, out var literal))
        {
            candidates = new[] { literal };
        }
        else if (_lastGoodAddress is { } cached)
        {
            candidates = new[] { cached };
        }
        else
        {
            var resolved = await ResolveWithRetryAsync(uri.Host, timeout.Token).ConfigureAwait(false);
            candidates = resolved.OrderBy(AddressScopeRank).ThenBy(a => a.AddressFamily == AddressFamily.InterNetworkV6 ? 0 : 1).ToArray();
            if (candidates.Length == 0)
            {
                return (null, null, null, null);
            }
        }

        await using var stream = (NetworkStream)await ConnectRaceAsync(candidates, port, timeout.Token).ConfigureAwait(false);
        var localEp = stream.Socket.LocalEndPoint as IPEndPoint;
        var remoteEp = stream.Socket.RemoteEndPoint as IPEndPoint;
        // Maps the socket's local address to the host interface that carries it.
        var nic = FindInterfaceFor(localEp);
        X509Certificate2? cert = null;

        // The certificate is only read here so it can be compared against the pin set.
        try
        {
            // leaveInnerStreamOpen is true, and the NetworkStream is disposed by its own await
            // using. SNI cannot carry an IP address, so literals use an empty target host. TLS
            // errors and the internal timeout leave the certificate null but keep the link
            // details; only the caller's cancellation escapes.
            await using var ssl = new SslStream(stream, true, (_, _, _, _) => true);
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = IPAddress.TryParse(uri.Host, out _) ? string.Empty : uri.Host,
            }, timeout.Token).ConfigureAwait(false);

            if (ssl.RemoteCertificate is { } remoteCertificate)
            {
                cert = new X509Certificate2(remoteCertificate);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
        }

        return (nic, localEp, remoteEp, cert);
    }

    /// <summary>
    /// Returns the first interface that is up and owns exactly this address. For a scoped IPv6
    /// link-local address the scope id must also match, because the same fe80:: address can exist
    /// on several interfaces.
    /// </summary>
    private static NetworkInterface? FindInterfaceFor(IPEndPoint? local)
    {
        if (local == null)
        {
            return null;
        }

        var address = local.Address.IsIPv4MappedToIPv6 ? local.Address.MapToIPv4() : local.Address;
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up)
            {
                continue;
            }

            IPInterfaceProperties props;
            try
            {
                props = nic.GetIPProperties();
            }
            catch
            {
                continue;
            }

            foreach (var unicast in props.UnicastAddresses)
            {
                if (unicast.Address.AddressFamily == address.AddressFamily &&
                    unicast.Address.GetAddressBytes().AsSpan().SequenceEqual(address.GetAddressBytes()) &&
                    (!address.IsIPv6LinkLocal || address.ScopeId == 0 || unicast.Address.ScopeId == address.ScopeId))
                {
                    return nic;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Sends empty credentials, which PushStaWifiAsync sends without a trust check. Every failure,
    /// including cancellation, is swallowed.
    /// </summary>
    public async Task ClearStaWifiAsync(CancellationToken ct = default)
    {
        try
        {
            await PushStaWifiAsync(string.Empty, string.Empty, ct).ConfigureAwait(false);
        }
        catch { }
    }

    /// <summary>
    /// Asks the device to run a remote update check and judges internet access from the returned
    /// status. "offline" or "timeout" means Offline, and any other non-blank status means Online.
    /// An HTTP error, an HTML body, the error flag or a blank status gives Unknown. The caller's
    /// cancellation propagates, while the 60-second _slowHttp timeout gives Unknown.
    /// </summary>
    public async Task<DeviceInternetStatus> CheckDeviceInternetAsync(CancellationToken ct = default)
    {
        try
        {
            var body = JsonSerializer.Serialize(new { action = "check", source = "remote" });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await _slowHttp.PutAsync(CurrentDeviceBaseUrl() + "/api/updates", content, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                return DeviceInternetStatus.Unknown;
            }

            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(text) || text.TrimStart().StartsWith('<'))
            {
                return DeviceInternetStatus.Unknown;
            }

            var check = JsonSerializer.Deserialize<UpdateCheckResponse>(text, JsonOpts);
            if (check == null || check.Error || string.IsNullOrWhiteSpace(check.Status))
            {
                return DeviceInternetStatus.Unknown;
            }

            var status = check.Status.Trim().ToLowerInvariant();
            return status == "offline" || status == "timeout" ? DeviceInternetStatus.Offline : DeviceInternetStatus.Online;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            return DeviceInternetStatus.Unknown;
        }
    }

    /// <summary>
    /// Keeps interfaces that are up and have internet. Wireless ones get the SSID that netsh
    /// reports for the same interface name, matched without regard to case; names netsh does not
    /// list keep their original entry.
    /// </summary>
    public async Task<IReadOnlyList<NetworkInterfaceInfo>> GetHostInternetConnectionsAsync(CancellationToken ct = default)
    {
        var all = await Task.Run(() => NetworkInterfaceEnumerator.Enumerate(), ct).ConfigureAwait(false);
        var online = all.Where(i => i.HasInternet && i.IsUp).ToList();

        if (online.Any(i => i.IsWireless))
        {
            var ssids = await GetHostWifiSsidsByInterfaceAsync(ct).ConfigureAwait(false);
            online = online.Select(i =>
                !i.IsWireless || !ssids.TryGetValue(i.Name, out var ssid) ? i : i with { NetworkName = ssid }).ToList();
        }

        return online;
    }

    /// <summary>
    /// The host and device scans run in parallel. Each host entry is marked with whether the device
    /// also sees that SSID, compared with case-sensitive ordinal matching. SSIDs that only the
    /// device sees, other than device AP names, are added with signal 0 and authentication
    /// "Unknown". The result is sorted by supported, then seen by the device, then signal, each
    /// descending.
    /// </summary>
    public async Task<IReadOnlyList<AvailableWifiNetwork>> ScanAvailableWifiNetworksAsync(CancellationToken ct = default)
    {
        var pcTask = ScanHostNetworksAsync(ct);
        var fl5Task = ScanDeviceNetworksAsync(ct);
        await Task.WhenAll(pcTask, fl5Task).ConfigureAwait(false);

        var seenByFl5 = new HashSet<string>(fl5Task.Result, StringComparer.Ordinal);
        var merged = new Dictionary<string, AvailableWifiNetwork>(StringComparer.Ordinal);

        foreach (var network in pcTask.Result)
        {
            merged[network.Ssid] = network with { SeenByFl5 = seenByFl5.Contains(network.Ssid) };
        }

        foreach (var ssid in seenByFl5)
        {
            if (!string.IsNullOrWhiteSpace(ssid) && !merged.ContainsKey(ssid) && !ssid.StartsWith(Fl5ApSsidPrefix, StringComparison.OrdinalIgnoreCase))
            {
                merged[ssid] = new AvailableWifiNetwork(ssid, 0, "Unknown", true, true, false, true);
            }
        }

        return merged.Values
            .OrderByDescending(n => n.Supported)
            .ThenByDescending(n => n.SeenByFl5)
            .ThenByDescending(n => n.Signal)
            .ToList();
    }

    /// <summary>
    /// Unlike ScanForFl5ApAsync, the SSID pattern accepts an empty name, so a hidden network's
    /// block is matched and then dropped by the length check. Enterprise authentication marks a
    /// network unsupported. Each block uses its strongest Signal line, and among blocks with the
    /// same SSID the strongest is kept. Cancellation propagates; other errors give an empty list.
    /// </summary>
    private async Task<IReadOnlyList<AvailableWifiNetwork>> ScanHostNetworksAsync(CancellationToken ct)
    {
        try
        {
            await EnsureFreshScanAsync(ct).ConfigureAwait(false);
            var output = await RunNetshAsync("wlan show networks mode=bssid", ct).ConfigureAwait(false);
            var networks = new Dictionary<string, AvailableWifiNetwork>(StringComparer.Ordinal);

            foreach (var block in Regex.Split(output, @"(?=^\s*SSID\s+\d+\s*:)", RegexOptions.Multiline))
            {
                // [^\S\r\n]* matches whitespace but not a line break, so an empty SSID line cannot
                // capture text from the next line.
                var ssidMatch = Regex.Match(block, @"^\s*SSID\s+\d+\s*:[^\S\r\n]*(.*?)\s*$", RegexOptions.Multiline);
                if (!ssidMatch.Success)
                {
                    continue;
                }

                var ssid = ssidMatch.Groups[1].Value.Trim();
                if (ssid.Length == 0 || ssid.StartsWith(Fl5ApSsidPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var authMatch = Regex.Match(block, @"^\s*Authentication\s*:\s*(.+?)\s*$", RegexOptions.Multiline);
                var auth = authMatch.Success ? authMatch.Groups[1].Value.Trim() : "Unknown";
                var open = auth.StartsWith("Open", StringComparison.OrdinalIgnoreCase);
                var supported = auth.IndexOf("Enterprise", StringComparison.OrdinalIgnoreCase) < 0;

                var signal = 0;
                foreach (Match match in Regex.Matches(block, @"^\s*Signal\s*:\s*(\d+)%", RegexOptions.Multiline))
                {
                    if (int.TryParse(match.Groups[1].Value, out var percent) && percent > signal)
                    {
                        signal = percent;
                    }
                }

                // For example, two "Home" blocks at 40% and 75% leave the 75% entry.
                if (!networks.TryGetValue(ssid, out var existing) || existing.Signal < signal)
                {
                    networks[ssid] = new AvailableWifiNetwork(ssid, signal, auth, !open, supported, true, false);
                }
            }

            return networks.Values.ToList();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return Array.Empty<AvailableWifiNetwork>();
        }
    }

    /// <summary>
    /// Tries the live scan endpoint first, then the cached list, each with its own 15 s budget. The
    /// first 2xx reply that is a JSON array wins, with names trimmed and blanks removed. An error
    /// moves on to the next path unless the caller cancelled, in which case it propagates. If both
    /// fail, the list is empty.
    /// </summary>
    private async Task<IReadOnlyList<string>> ScanDeviceNetworksAsync(CancellationToken ct)
    {
        foreach (var path in new[] { "/api/getNetworkScan", "/api/cachedWifiNetworks" })
        {
            try
            {
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(15));

                using var resp = await _http.GetAsync(CurrentDeviceBaseUrl() + path, timeoutCts.Token).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    continue;
                }

                var body = await resp.Content.ReadAsStringAsync(timeoutCts.Token).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(body) || !body.TrimStart().StartsWith('['))
                {
                    continue;
                }

                var ssids = JsonSerializer.Deserialize<List<string>>(body, JsonOpts);
                if (ssids != null)
                {
                    return ssids.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).ToList();
                }
            }
            catch when (!ct.IsCancellationRequested)
            {
            }
        }

        return Array.Empty<string>();
    }

    /// <summary>
    /// Returns null when the device does not answer. The SSID is trimmed or null, the Wi-Fi address
    /// is the first wlan* entry, Ethernet counts when any eth* entry has an address, and the link
    /// counts as connecting when ConnectionStatus is -1 or WifiConnecting is set.
    /// </summary>
    public async Task<Fl5StaStatus?> GetDeviceStaStatusAsync(CancellationToken ct = default)
    {
        var block = (await GetJsonAsync<GetNetworkResponse>(CurrentDeviceBaseUrl() + "/api/getNetwork", ct).ConfigureAwait(false))?.Network;
        if (block == null)
        {
            return null;
        }

        var addrs = block.IpAddresses ?? new List<IpAddressEntry>();
        return new Fl5StaStatus(
            string.IsNullOrWhiteSpace(block.WifiSsid) ? null : block.WifiSsid.Trim(),
            AddressWithPrefix("wlan"),
            AddressWithPrefix("eth") != null,
            block.ConnectionStatus == -1 || block.WifiConnecting,
            block.WifiFailures);

        string? AddressWithPrefix(string prefix) =>
            addrs.FirstOrDefault(a => (a.Name ?? string.Empty).StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(a.Address))?.Address?.Trim();
    }

    /// <summary>
    /// Returns the first SSID enumerated from the per-interface map, or null when no adapter is
    /// connected.
    /// </summary>
    public async Task<string?> GetHostWifiSsidAsync(CancellationToken ct = default)
    {
        return (await GetHostWifiSsidsByInterfaceAsync(ct).ConfigureAwait(false)).Values.FirstOrDefault();
    }

    /// <summary>
    /// Splits netsh's output into one block per adapter at each "Name :" line and records the SSID
    /// of each adapter whose state starts with "connected". Cancellation propagates; if netsh
    /// fails, the map comes back empty.
    /// </summary>
    private static async Task<Dictionary<string, string>> GetHostWifiSsidsByInterfaceAsync(CancellationToken ct)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var output = await RunNetshAsync("wlan show interfaces", ct).ConfigureAwait(false);
            foreach (var block in Regex.Split(output, @"(?=^\s*Name\s*:)", RegexOptions.Multiline))
            {
                var name = Regex.Match(block, @"^\s*Name\s*:\s*(.+?)\s*$", RegexOptions.Multiline);
                var state = Regex.Match(block, @"^\s*State\s*:\s*(.+?)\s*$", RegexOptions.Multiline);
                // Only spaces or tabs may come before SSID, so the pattern cannot match the BSSID
                // line or run across lines.
                var ssid = Regex.Match(block, @"^[^\S\r\n]*SSID\s*:\s*(.+?)\s*$", RegexOptions.Multiline);
                if (name.Success && ssid.Success && state.Success &&
                    state.Groups[1].Value.Trim().StartsWith("connected", StringComparison.OrdinalIgnoreCase))
                {
                    map[name.Groups[1].Value.Trim()] = ssid.Groups[1].Value.Trim();
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
        }

        return map;
    }

    /// <summary>
    /// Invalid names are rejected at once, and the call returns true without changes when the host
    /// is already on that SSID. Otherwise it drops the Wi-Fi proxy and the device AP profile, adds
    /// a profile only if Windows has none with that exact name, connects, and waits through up to
    /// three association windows. On success it pauses 2 s and clears the address cache.
    /// Cancellation propagates; other failures give false.
    /// </summary>
    public async Task<bool> JoinHostToWifiAsync(string ssid, string? password, CancellationToken ct = default)
    {
        if (!WifiNameValidator.IsValid(ssid))
        {
            return false;
        }

        try
        {
            var current = await GetHostWifiSsidAsync(ct).ConfigureAwait(false);
            if (string.Equals(current, ssid, StringComparison.Ordinal))
            {
                return true;
            }

            // The previous SSID is taken only on the first join and never from a device AP, so
            // RestoreHostWifiAsync returns to the network used before any join.
            if (current != null && !current.StartsWith(Fl5ApSsidPrefix, StringComparison.OrdinalIgnoreCase) &&
                WifiNameValidator.IsValid(current) && _hostPreviousSsid == null)
            {
                _hostPreviousSsid = current;
            }

            _wifiProxy?.Dispose();
            _wifiProxy = null;
            _wifiDeviceBaseUrl = null;

            if (_tempWifiProfile != null)
            {
                try
                {
                    await RunNetshAsync($"wlan delete profile name={QuoteWlanName(_tempWifiProfile)}", ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                }

                _tempWifiProfile = null;
            }

            // Journals the cleared AP profile and the remembered SSID before any further netsh
            // calls.
            SaveJournal();

            var profiles = await RunNetshAsync("wlan show profiles", ct).ConfigureAwait(false);
            // Matches lines such as "All User Profile : Home" and "User Profile : Home", compared
            // ordinally with the requested name.
            var hasProfile = Regex.Matches(profiles, @"^\s*[^:\r\n]*Profile\s*:\s*(.+?)\s*$", RegexOptions.Multiline)
                .Any(m => string.Equals(m.Groups[1].Value.Trim(), ssid, StringComparison.Ordinal));

            if (!hasProfile)
            {
                var xml = string.IsNullOrEmpty(password) ? BuildOpenProfileXml(ssid) : BuildSecuredProfileXml(ssid, password, null);
                var path = Path.Combine(Path.GetTempPath(), $"fl5-{Guid.NewGuid():N}.xml");
                await File.WriteAllTextAsync(path, xml, ct).ConfigureAwait(false);
                try
                {
                    Report($"Adding a Wi-Fi profile for “{ssid}”…");
                    // Journalled before the add, and added with user=current. An existing profile
                    // is used as it is and never recorded, so restore cannot delete it.
                    _hostAddedProfile = ssid;
                    SaveJournal();
                    await RunNetshAsync($"wlan add profile filename=\"{path}\" user=current", ct).ConfigureAwait(false);
                }
                finally
                {
                    try { File.Delete(path); } catch { }
                }
            }

            Report($"Asking Windows to join “{ssid}”…");
            await RunNetshAsync($"wlan connect name={QuoteWlanName(ssid)} ssid={QuoteWlanName(ssid)}", ct).ConfigureAwait(false);

            Report("Waiting for this PC's Wi-Fi to connect…");
            // Each WaitForAssociationAsync call polls 12 times, 500 ms apart, so the total wait is
            // up to about 18 s plus netsh time.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                if (await WaitForAssociationAsync(ssid, ct).ConfigureAwait(false))
                {
                    Report($"Connected to “{ssid}”.");
                    await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
                    _lastGoodAddress = null;
                    return true;
                }
            }

            return false;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Deletes the added profile, then reconnects to the previous SSID by profile name. The fields
    /// are cleared and journalled in finally, so a netsh call that failed is not attempted again
    /// later.
    /// </summary>
    public async Task RestoreHostWifiAsync(CancellationToken ct = default)
    {
        try
        {
            if (_hostAddedProfile != null)
            {
                await RunNetshAsync($"wlan delete profile name={QuoteWlanName(_hostAddedProfile)}", ct).ConfigureAwait(false);
            }

            if (_hostPreviousSsid != null)
            {
                await RunNetshAsync($"wlan connect name={QuoteWlanName(_hostPreviousSsid)}", ct).ConfigureAwait(false);
            }
        }
        catch { }
        finally
        {
            _hostAddedProfile = null;
            _hostPreviousSsid = null;
            _lastGoodAddress = null;
            SaveJournal();
        }
    }

    /// <summary>
    /// Rewrites the whole record from the current fields on every call, so the journal mirrors
    /// in-memory state and a field cleared in memory disappears from it.
    /// </summary>
    private void SaveJournal()
    {
        lock (_journalGate)
        {
            var ics = _icsSnapshot;
            HostRestoreJournal.Save(new HostRestoreRecord
            {
                IcsActive = ics is not null,
                IcsPriorPublicGuid = ics?.PublicGuid,
                IcsPriorPrivateGuid = ics?.PrivateGuid,
                HostPreviousSsid = _hostPreviousSsid,
                HostAddedProfile = _hostAddedProfile,
                Fl5ApProfile = _tempWifiProfile,
            });
        }
    }

    /// <summary>Undoes host changes left behind by an earlier run (journal) or by this one.</summary>
    public void RestorePendingHostChanges()
    {
        // Merges in-memory state with the journal, preferring memory, so changes from this run and
        // from an earlier run that ended early are both undone. Sharing is disabled first, then
        // added profiles are deleted, then the previous SSID is reconnected. All fields are
        // cleared afterwards, but if Disable fails the sharing snapshot is kept and written back
        // to the new journal.
        lock (_journalGate)
        {
            try
            {
                var record = HostRestoreJournal.Load();
                var ics = _icsSnapshot ?? (record?.IcsActive == true ? new IcsManager.IcsSnapshot(record.IcsPriorPublicGuid, record.IcsPriorPrivateGuid) : null);
                var hostAdded = _hostAddedProfile ?? record?.HostAddedProfile;
                var apProfile = _tempWifiProfile ?? record?.Fl5ApProfile;
                var previousSsid = _hostPreviousSsid ?? record?.HostPreviousSsid;

                if (ics is not null && IcsManager.Disable(ics))
                {
                    ics = null;
                }

                // netsh runs synchronously here, and each call is killed after 8 s.
                var timeout = TimeSpan.FromSeconds(8);
                // Distinct avoids deleting the same profile twice when the host profile and the AP
                // profile share a name. Invalid names are skipped instead of throwing.
                foreach (var profile in new[] { hostAdded, apProfile }.Distinct())
                {
                    if (profile != null && WifiNameValidator.IsValid(profile))
                    {
                        try
                        {
                            RunNetshSync($"wlan delete profile name={QuoteWlanName(profile)}", timeout);
                        }
                        catch { }
                    }
                }

                if (previousSsid != null && WifiNameValidator.IsValid(previousSsid))
                {
                    try
                    {
                        RunNetshSync($"wlan connect name={QuoteWlanName(previousSsid)}", timeout);
                    }
                    catch { }
                }

                _icsSnapshot = ics;
                _hostAddedProfile = null;
                _tempWifiProfile = null;
                _hostPreviousSsid = null;
                HostRestoreJournal.Save(new HostRestoreRecord
                {
                    IcsActive = ics is not null,
                    IcsPriorPublicGuid = ics?.PublicGuid,
                    IcsPriorPrivateGuid = ics?.PrivateGuid,
                });
            }
            catch { }
        }
    }

    /// <summary>
    /// Finds the device on the network, the known address first; prefers the device's own
    /// Wi-Fi address when it answers too.
    /// </summary>
    public async Task<string?> FindDeviceOnNetworkAsync(string? knownAddress, CancellationToken ct = default)
    {
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(knownAddress))
        {
            candidates.Add("https://" + knownAddress);
        }

        candidates.Add("https://ralvalin5");
        candidates.Add(WiredBaseUrl);

        foreach (var baseUrl in candidates)
        {
            if (ct.IsCancellationRequested)
            {
                return null;
            }

            var network = await ReadNetworkAsync(baseUrl, ct).ConfigureAwait(false);
            if (network == null)
            {
                continue;
            }

            var wlan = network.Network?.IpAddresses?
                .FirstOrDefault(a => (a.Name ?? string.Empty).StartsWith("wlan", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(a.Address))?
                .Address?.Trim();

            // The suffix check avoids a second probe when the candidate already is the wlan
            // address.
            if (wlan != null && !baseUrl.EndsWith(wlan, StringComparison.Ordinal) &&
                await ProbeIsFl5Async("https://" + wlan, ct).ConfigureAwait(false))
            {
                return "https://" + wlan;
            }

            return baseUrl;
        }

        return null;
    }

    /// <remarks>
    /// Literal IPs are dialed directly; a name goes to the last address known to answer first and
    /// falls back to a fresh resolution, racing every resolved address.
    /// </remarks>
    private async ValueTask<Stream> HappyEyeballsConnectAsync(SocketsHttpConnectionContext context, CancellationToken ct)
    {
        var host = context.DnsEndPoint.Host;
        var port = context.DnsEndPoint.Port;

        // A literal IP skips both the cache and resolution.
        if (IPAddress.TryParse(host, out var literal))
        {
            return await ConnectRaceAsync(new[] { literal }, port, ct).ConfigureAwait(false);
        }

        // A failure here clears the cache for every client that shares it, and a fresh resolution
        // follows within the same request. This path never sets the cache; only
        // ResolveDeviceAddressAsync does.
        var cached = _lastGoodAddress;
        if (cached != null)
        {
            try
            {
                return await ConnectRaceAsync(new[] { cached }, port, ct).ConfigureAwait(false);
            }
            catch
            {
                _lastGoodAddress = null;
            }
        }

        var addresses = await ResolveWithRetryAsync(host, ct).ConfigureAwait(false);
        if (addresses.Length == 0)
        {
            throw new SocketException((int)SocketError.HostNotFound);
        }

        return await ConnectRaceAsync(addresses.OrderBy(AddressScopeRank).ThenBy(a => a.AddressFamily == AddressFamily.InterNetworkV6 ? 0 : 1).ToArray(), port, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Works like HappyEyeballsConnectAsync but without the address cache; _discovery uses it.
    /// </summary>
    private async ValueTask<Stream> FreshConnectAsync(SocketsHttpConnectionContext context, CancellationToken ct)
    {
        var host = context.DnsEndPoint.Host;
        var port = context.DnsEndPoint.Port;

        if (IPAddress.TryParse(host, out var literal))
        {
            return await ConnectRaceAsync(new[] { literal }, port, ct).ConfigureAwait(false);
        }

        var addresses = await ResolveWithRetryAsync(host, ct).ConfigureAwait(false);
        if (addresses.Length == 0)
        {
            throw new SocketException((int)SocketError.HostNotFound);
        }

        return await ConnectRaceAsync(addresses.OrderBy(AddressScopeRank).ThenBy(a => a.AddressFamily == AddressFamily.InterNetworkV6 ? 0 : 1).ToArray(), port, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Starts every attempt at once. The first socket to connect wins, the linked token cancels the
    /// rest, and any later successes are disposed. With no winner, all errors are thrown together;
    /// an empty input throws with no inner errors.
    /// </summary>
    private static async Task<Stream> ConnectRaceAsync(IPAddress[] ordered, int port, CancellationToken ct)
    {
        // Open every address's connection in parallel and settle the race for the
        // first to complete, cancelling the rest.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var attempts = ordered.Select(addr => TryConnectAsync(addr, port, linked.Token)).ToList();

        Socket? winner = null;
        var errors = new List<Exception>();

        while (attempts.Count > 0)
        {
            var done = await Task.WhenAny(attempts).ConfigureAwait(false);
            attempts.Remove(done);

            try
            {
                var socket = await done.ConfigureAwait(false);
                if (winner is null)
                {
                    winner = socket;
                    linked.Cancel();
                }
                else
                {
                    socket.Dispose();
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex);
            }
        }

        if (winner is null)
        {
            throw new AggregateException("All connection attempts to the Ralvalin5 failed.", errors);
        }

        // ownsSocket is true, so disposing the stream closes the winning socket.
        return new NetworkStream(winner, ownsSocket: true);
    }

    /// <summary>
    /// A .local name gets up to four mDNS queries (1.2 s each, 300 ms apart). If all come back
    /// empty, DNS is tried up to three times, 500 ms apart. A SocketException from DNS counts as an
    /// empty answer, and an empty array is returned when nothing resolves.
    /// </summary>
    private static async Task<IPAddress[]> ResolveWithRetryAsync(string host, CancellationToken ct)
    {
        if (host.EndsWith(".local", StringComparison.OrdinalIgnoreCase))
        {
            for (var attempt = 0; attempt < 4; attempt++)
            {
                var mdns = await MdnsResolver.ResolveAsync(host, TimeSpan.FromMilliseconds(1200), ct).ConfigureAwait(false);
                if (mdns.Count > 0)
                {
                    return mdns.ToArray();
                }

                if (ct.IsCancellationRequested)
                {
                    return Array.Empty<IPAddress>();
                }

                try
                {
                    await Task.Delay(300, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return Array.Empty<IPAddress>();
                }
            }
        }

        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                var resolved = await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
                if (resolved.Length > 0)
                {
                    return resolved;
                }
            }
            catch (SocketException)
            {
            }

            if (ct.IsCancellationRequested)
            {
                break;
            }

            try
            {
                await Task.Delay(500, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        return Array.Empty<IPAddress>();
    }

    /// <summary>
    /// On any failure the socket is disposed before the exception is rethrown, so losing attempts
    /// do not leave sockets open.
    /// </summary>
    private static async Task<Socket> TryConnectAsync(IPAddress address, int port, CancellationToken ct)
    {
        var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            // Bind to the local address on the same subnet as the target, when there is one.
            var source = SelectSourceForTarget(address);
            // Binding fixes the source address, so traffic leaves from the interface on the
            // target's subnet; with no match, the operating system picks the route.
            if (source is not null)
            {
                socket.Bind(new IPEndPoint(source, 0));
            }

            // Each destination's own bounded handshake, so dead addresses fail fast.
            using var perAddress = CancellationTokenSource.CreateLinkedTokenSource(ct);
            perAddress.CancelAfter(PerAddressConnectTimeout);

            await socket.ConnectAsync(new IPEndPoint(address, port), perAddress.Token).ConfigureAwait(false);

            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>The host's IPv4 address with the longest prefix that covers the target, if any.</summary>
    private static IPAddress? SelectSourceForTarget(IPAddress target)
    {
        if (target.AddressFamily != AddressFamily.InterNetwork || IsIPv4LinkLocal(target))
        {
            return null;
        }

        var targetBytes = target.GetAddressBytes();
        IPAddress? best = null;
        var bestPrefix = -1;

        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up)
            {
                continue;
            }

            foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
            {
                var address = unicast.Address;
                if (address.AddressFamily != AddressFamily.InterNetwork || IsIPv4LinkLocal(address))
                {
                    continue;
                }

                var prefix = unicast.PrefixLength;
                if (prefix <= 0 || prefix > 32)
                {
                    continue;
                }

                if (prefix > bestPrefix && SameIPv4Network(address.GetAddressBytes(), targetBytes, prefix))
                {
                    best = address;
                    bestPrefix = prefix;
                }
            }
        }

        return best;
    }

    /// <summary>
    /// bit &gt;&gt; 3 is the byte index and 128 &gt;&gt; (bit &amp; 7) the bit within that byte. A
    /// prefix of 20 compares bytes 0 and 1 in full and the top four bits of byte 2.
    /// </summary>
    private static bool SameIPv4Network(byte[] a, byte[] b, int prefix)
    {
        for (var bit = 0; bit < prefix; bit++)
        {
            var index = bit >> 3;
            var mask = (byte)(128 >> (bit & 7));
            if ((a[index] & mask) != (b[index] & mask))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Lower ranks sort first: link-local is 0, private is 1, and everything else is 2.
    /// </summary>
    private static int AddressScopeRank(IPAddress address)
    {
        if (address.IsIPv6LinkLocal || (address.AddressFamily == AddressFamily.InterNetwork && IsIPv4LinkLocal(address)))
        {
            return 0;
        }

        return IsPrivate(address) ? 1 : 2;
    }

    private static bool IsIPv4LinkLocal(IPAddress address)
    {
        var bytes = address.GetAddressBytes();
        return bytes[0] == 169 && bytes[1] == 254;
    }

    /// <summary>
    /// IPv4 private means 10/8, 172.16/12 or 192.168/16; IPv6 private means site-local or
    /// unique-local.
    /// </summary>
    private static bool IsPrivate(IPAddress address)
    {
        if (address.AddressFamily != AddressFamily.InterNetwork)
        {
            return address.IsIPv6SiteLocal || address.IsIPv6UniqueLocal;
        }

        var bytes = address.GetAddressBytes();
        return bytes[0] == 10 ||
            (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) ||
            (bytes[0] == 192 && bytes[1] == 168);
    }

    /// <summary>A usable IPv4 uplink address: not link-local and not on the device's own 192.168.4.x AP subnet.</summary>
    internal static bool IsUplinkAddress(string? address)
    {
        if (string.IsNullOrWhiteSpace(address))
        {
            return false;
        }

        if (!IPAddress.TryParse(address, out var parsed) || parsed.AddressFamily != AddressFamily.InterNetwork)
        {
            return false;
        }

        if (IsIPv4LinkLocal(parsed))
        {
            return false;
        }

        var bytes = parsed.GetAddressBytes();
        return bytes[0] != 192 || bytes[1] != 168 || bytes[2] != 4;
    }

    /// <summary>
    /// Every failure returns null: a non-2xx status, HTML, bad JSON, a timeout or cancellation by
    /// the caller. Callers therefore treat all of them as no answer. It uses _http and its connect
    /// callback, with PerRequestTimeout inside the client's longer RequestTimeout.
    /// </summary>
    private async Task<T?> GetJsonAsync<T>(string url, CancellationToken ct) where T : class
    {
        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(PerRequestTimeout);

            using var response = await _http.GetAsync(url, timeoutCts.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var body = await response.Content.ReadAsStringAsync(timeoutCts.Token).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(body) || body.TrimStart().StartsWith('<'))
            {
                return null; // HTML maintenance/error page, not JSON
            }

            return JsonSerializer.Deserialize<T>(body, JsonOpts);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Escapes the SSID for XML. The manual connection mode means Windows joins only when asked, as
    /// the explicit netsh connect does.
    /// </summary>
    private static string BuildOpenProfileXml(string ssid)
    {
        var name = System.Security.SecurityElement.Escape(ssid);
        return $"<?xml version=\"1.0\"?>\r\n<WLANProfile xmlns=\"http://www.microsoft.com/networking/WLAN/profile/v1\">\r\n  <name>{name}</name>\r\n  <SSIDConfig><SSID><name>{name}</name></SSID></SSIDConfig>\r\n  <connectionType>ESS</connectionType>\r\n  <connectionMode>manual</connectionMode>\r\n  <MSM><security>\r\n    <authEncryption><authentication>open</authentication><encryption>none</encryption><useOneX>false</useOneX></authEncryption>\r\n  </security></MSM>\r\n</WLANProfile>";
    }

    private static string BuildSecuredProfileXml(string ssid, string password, string? bssid = null)
    {
        // The passphrase is stored as plain keyMaterial (protected false). nonBroadcast lets
        // Windows probe for the network by name even when it does not broadcast its SSID.
        var name = System.Security.SecurityElement.Escape(ssid);
        var key = System.Security.SecurityElement.Escape(password);
        return $"<?xml version=\"1.0\"?>\r\n<WLANProfile xmlns=\"http://www.microsoft.com/networking/WLAN/profile/v1\">\r\n  <name>{name}</name>\r\n  <SSIDConfig><SSID><name>{name}</name></SSID><nonBroadcast>true</nonBroadcast></SSIDConfig>\r\n  <connectionType>ESS</connectionType>\r\n  <connectionMode>manual</connectionMode>\r\n  <MSM><security>\r\n    <authEncryption><authentication>WPA2PSK</authentication><encryption>AES</encryption><useOneX>false</useOneX></authEncryption>\r\n    <sharedKey><keyType>passPhrase</keyType><protected>false</protected><keyMaterial>{key}</keyMaterial></sharedKey>\r\n  </security></MSM>\r\n</WLANProfile>";
    }

    /// <summary>
    /// Validates the name before quoting it, so an invalid name throws ArgumentException instead of
    /// reaching netsh's command line; every caller calls it inside a try block.
    /// </summary>
    private static string QuoteWlanName(string name)
    {
        var error = WifiNameValidator.Validate(name);
        if (error != null)
        {
            throw new ArgumentException(error, nameof(name));
        }

        return "\"" + name + "\"";
    }

    /// <summary>
    /// Output is not redirected, so nothing needs draining. The process is killed if it runs past
    /// the timeout, and its exit code is not read.
    /// </summary>
    private static void RunNetshSync(string arguments, TimeSpan timeout)
    {
        var startInfo = new ProcessStartInfo(NetshPath, arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        using var process = Process.Start(startInfo);
        if (process == null)
        {
            return;
        }

        if (!process.WaitForExit((int)timeout.TotalMilliseconds))
        {
            try { process.Kill(); } catch { }
        }
    }

    /// <summary>
    /// Reads standard output to the end before waiting for exit, because waiting first could stall
    /// once netsh filled the pipe. Callers get only the text and judge success by parsing it.
    /// </summary>
    private static async Task<string> RunNetshAsync(string arguments, CancellationToken ct)
    {
        var startInfo = new ProcessStartInfo(NetshPath, arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        using var process = new Process { StartInfo = startInfo };
        process.Start();
        var stdout = await process.StandardOutput.ReadToEndAsync(ct).ConfigureAwait(false);
        await process.WaitForExitAsync(ct).ConfigureAwait(false);
        return stdout;
    }

    /// <summary>
    /// Polls up to 12 times, 500 ms apart, which is about 6 s plus netsh time. Cancellation gives
    /// false instead of throwing.
    /// </summary>
    private async Task<bool> WaitForAssociationAsync(string ssid, CancellationToken ct)
    {
        for (var attempt = 0; attempt < 12 && !ct.IsCancellationRequested; attempt++)
        {
            if (await IsAssociatedToSsidAsync(ssid, ct).ConfigureAwait(false))
            {
                return true;
            }

            try
            {
                await Task.Delay(500, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }

        return false;
    }

    private async Task<bool> IsAssociatedToSsidAsync(string ssid, CancellationToken ct)
    {
        string output;
        try
        {
            output = await RunNetshAsync("wlan show interfaces", ct).ConfigureAwait(false);
        }
        catch
        {
            return false;
        }

        var state = Regex.Match(output, @"^\s*State\s*:\s*(.+?)\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        var stateText = state.Success ? state.Groups[1].Value.Trim() : "(no state line)";
        // "disconnected" does not begin with "connected", so StartsWith rejects it.
        if (!stateText.StartsWith("connected", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        foreach (Match match in Regex.Matches(output, @"^[^\S\r\n]*SSID\s*:\s*(.+?)\s*$", RegexOptions.Multiline))
        {
            if (string.Equals(match.Groups[1].Value.Trim(), ssid, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// This also bounds _http as a whole, so the shorter PerRequestTimeout fires first for calls
    /// that link it.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15); // overall budget for an active request
    private static readonly TimeSpan PerAddressConnectTimeout = TimeSpan.FromSeconds(3); // each connect attempt, short so dead addresses fail fast
    private static readonly TimeSpan PerRequestTimeout = TimeSpan.FromSeconds(8); // a single HTTP call
    /// <summary>
    /// Web defaults make property matching case-insensitive when reading; the explicit
    /// JsonPropertyName attributes set the names on the wire.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    // Public-key fingerprints (SHA-256 of the SubjectPublicKeyInfo) of accepted devices.
    private static readonly HashSet<string> AcceptedDeviceKeyPins = new(StringComparer.OrdinalIgnoreCase)
    {
        "C5674045FED98E630C5AA99B36D894F86FFC6269473D0760ABB5B4203A2C52CA",
    };

    /// <summary>
    /// Allows one forced scan per 3 s across all three scan callers.
    /// </summary>
    private static readonly TimeSpan ForcedScanMinInterval = TimeSpan.FromSeconds(3);
    /// <summary>
    /// A full path under the system directory, so netsh is not looked up through the search path.
    /// </summary>
    private static readonly string NetshPath = Path.Combine(Environment.SystemDirectory, "netsh.exe");

    /// <summary>
    /// The /api/getNetwork reply wraps all its data in a "network" object.
    /// </summary>
    private sealed class GetNetworkResponse
    {
        [JsonPropertyName("network")]
        public NetworkBlock? Network { get; set; }
    }

    private sealed class NetworkBlock
    {
        /// <summary>
        /// GetDeviceStaStatusAsync treats a value of -1 as connecting.
        /// </summary>
        [JsonPropertyName("connectionStatus")]
        public int ConnectionStatus { get; set; }

        [JsonPropertyName("wifiSSID")]
        public string? WifiSsid { get; set; } // the FL5's own STA-mode target SSID ("" when there isn't one configured)

        [JsonPropertyName("wifiConnecting")]
        public bool WifiConnecting { get; set; } // true while the device is still retrying its STA-mode link

        [JsonPropertyName("wifiFailures")]
        public int WifiFailures { get; set; } // consecutive failed STA-mode link attempts

        [JsonPropertyName("ipAdresses")]
        public List<IpAddressEntry>? IpAddresses { get; set; } // sic, the device's own (misspelled) key, name/address pairs
    }

    /// <summary>
    /// CheckDeviceInternetAsync reads only Status and Error.
    /// </summary>
    private sealed class UpdateCheckResponse
    {
        [JsonPropertyName("status")]
        public string? Status { get; set; }

        [JsonPropertyName("version")]
        public string? Version { get; set; }

        [JsonPropertyName("error")]
        public bool Error { get; set; }
    }

    private sealed class IpAddressEntry
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("address")]
        public string? Address { get; set; }
    }

    /// <summary>
    /// Only Config is read; Success is not checked.
    /// </summary>
    private sealed class IpConfigResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("config")]
        public IpConfigDto? Config { get; set; }
    }

    /// <summary>
    /// Used both to read /api/ipConfig and to write it back in RestoreWiredConfigAsync, so its
    /// names must match in both directions.
    /// </summary>
    private sealed class IpConfigDto
    {
        [JsonPropertyName("use_static_ip")]
        public bool UseStaticIp { get; set; }

        [JsonPropertyName("static_ip")]
        public string? StaticIp { get; set; }

        [JsonPropertyName("subnet_mask_slash")]
        public int SubnetMaskSlash { get; set; }

        [JsonPropertyName("dns_address")]
        public string? DnsAddress { get; set; }

        [JsonPropertyName("default_gateway")]
        public string? DefaultGateway { get; set; }
    }

    /// <summary>
    /// Every field may be missing when read; callers fall back to the device prefix and an empty
    /// password.
    /// </summary>
    private sealed class ApConfigResponse
    {
        [JsonPropertyName("ssid")]
        public string? Ssid { get; set; }

        [JsonPropertyName("password")]
        public string? Password { get; set; }

        [JsonPropertyName("enable_ssid")]
        public bool EnableSsid { get; set; }

        [JsonPropertyName("enable_ap")]
        public bool EnableAp { get; set; }
    }

    /// <summary>
    /// Non-null defaults mean a PUT never sends null strings.
    /// </summary>
    private sealed class ApConfigDto
    {
        [JsonPropertyName("ssid")]
        public string Ssid { get; set; } = "";

        [JsonPropertyName("password")]
        public string Password { get; set; } = "";

        [JsonPropertyName("enable_ssid")]
        public bool EnableSsid { get; set; }

        [JsonPropertyName("enable_ap")]
        public bool EnableAp { get; set; }
    }

    /// <summary>
    /// Both fields empty means clearing; see PushStaWifiAsync for how that skips the trust check.
    /// </summary>
    private sealed class StaWifiChangeDto
    {
        [JsonPropertyName("ssid")]
        public string Ssid { get; set; } = "";

        [JsonPropertyName("password")]
        public string Password { get; set; } = "";
    }
}
