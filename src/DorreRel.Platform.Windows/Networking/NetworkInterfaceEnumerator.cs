/*
 * Builds the adapter list by combining .NET's network interfaces with internet, network-name and
 * domain data read from the Windows Network List Manager COM object. The NLM data is gathered
 * first into a dictionary keyed by adapter GUID strings, then each non-loopback, non-tunnel
 * adapter looks itself up by its Id. Adapters whose description looks virtual are moved after the
 * others. Failures while reading NLM only leave data missing; an exception in the main loop
 * returns an empty list.
 */
using DorreRel.Core.Models;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace DorreRel.Platform.Windows.Networking;

public static class NetworkInterfaceEnumerator
{
    public static IReadOnlyList<NetworkInterfaceInfo> Enumerate()
    {
        try
        {
            var nlmConnections = GetNlmConnections();
            var result = new List<NetworkInterfaceInfo>();
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                {
                    continue;
                }

                var operational = nic.OperationalStatus == OperationalStatus.Up;
                var isWifi = nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;

                // An adapter missing from NLM gets the default tuple: no internet, null name, not
                // domain.
                nlmConnections.TryGetValue(nic.Id, out var network);
                // Internet is reported only for adapters that are also up, so a stale NLM entry
                // can't mark a down adapter as online.
                var internet = network.internet && operational;
                var providerName = network.name;

                result.Add(new NetworkInterfaceInfo(
                    Id: nic.Id,
                    Name: nic.Name,
                    Description: nic.Description,
                    HasInternet: internet,
                    IsWireless: isWifi,
                    IsUp: operational,
                    NetworkName: internet && !string.IsNullOrWhiteSpace(providerName) ? providerName : null,
                    IsDomainNetwork: network.domain));
            }

            // OrderBy is stable, so physical adapters keep their original order and virtual ones
            // follow; for example "Hyper-V Virtual Ethernet Adapter" matches "virtual" and sorts
            // into the second group.
            return result.OrderBy(i => IsVirtual(i.Description) ? 1 : 0).ToList();
        }
        catch
        {
            return Array.Empty<NetworkInterfaceInfo>();
        }
    }

    private static bool IsVirtual(string description)
    {
        string[] virtualKeywords =
        [
            "virtual", "vpn", "tap-", "tunnel", "hyper-v", "vmware",
            "virtualbox", "pangp", "wintun", "wireguard",
        ];

        // Substring match ignoring case, so any description containing one of these words anywhere
        // counts as virtual.
        return virtualKeywords.Any(k => description.Contains(k, StringComparison.OrdinalIgnoreCase));
    }

    // --- INetworkListManager ---

    private static readonly Guid NetworkListManagerClsid = new("DCB00C01-570F-4A9B-8D69-199FDBA5723B");

    [ComImport]
    [Guid("DCB00005-570F-4A9B-8D69-199FDBA5723B")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    private interface INetworkConnection
    {
        [return: MarshalAs(UnmanagedType.IUnknown)]
        object GetNetwork();
        bool IsConnectedToInternet { [return: MarshalAs(UnmanagedType.VariantBool)] get; }
        bool IsConnected { [return: MarshalAs(UnmanagedType.VariantBool)] get; }
        int GetConnectivity();
        Guid GetConnectionId();
        Guid GetAdapterId();
        int GetDomainType(); // NLM_DOMAIN_TYPE enum (DOMAIN_TYPE_NON_DOMAIN_AUTHENTICATED = 0)
    }

    /// <summary>
    /// Returns whatever connections were read before a failure; an empty dictionary means NLM gave
    /// nothing usable.
    /// </summary>
    private static Dictionary<string, (bool internet, string? name, bool domain)> GetNlmConnections()
    {
        // The case-insensitive comparer lets the braced keys match adapter Ids regardless of
        // letter case.
        var results = new Dictionary<string, (bool internet, string? name, bool domain)>(StringComparer.OrdinalIgnoreCase);
        object? manager = null;
        try
        {
            // Returns null instead of throwing when the CLSID isn't registered, so the method
            // exits with an empty dictionary.
            var type = Type.GetTypeFromCLSID(NetworkListManagerClsid, throwOnError: false);
            if (type is null)
            {
                return results;
            }

            manager = Activator.CreateInstance(type);
            if (manager is null)
            {
                return results;
            }

            // The manager and its connection collection are used late-bound; each connection is
            // then cast to the declared interface for typed access.
            dynamic nlm = manager;
            dynamic connections = nlm.GetNetworkConnections();
            foreach (dynamic connection in connections)
            {
                try
                {
                    if (connection is not INetworkConnection nc)
                    {
                        continue;
                    }

                    var internet = nc.IsConnectedToInternet;
                    var domain = false;
                    // Any nonzero domain type counts as a domain network; if the call throws, the
                    // connection is treated as non-domain.
                    try { domain = nc.GetDomainType() != 0; } catch { }

                    var adapterId = nc.GetAdapterId();
                    string? networkName = null;
                    try
                    {
                        dynamic network = nc.GetNetwork();
                        networkName = (string?)network.GetName();
                    }
                    catch
                    {
                        // Ignore per-connection name retrieval failures.
                    }

                    var value = (internet, networkName, domain);

                    // Stored under both a braced, uppercase GUID and the plain GUID string so the
                    // lookup by adapter Id matches either format; when several connections share
                    // one adapter, the last one read overwrites the earlier ones.
                    results["{" + adapterId.ToString().ToUpperInvariant() + "}"] = value;
                    results[adapterId.ToString()] = value;
                }
                catch
                {
                    // Skip connections we can't read.
                }
            }
        }
        catch
        {
            // NLM not available; return whatever was collected.
        }

        return results;
    }
}
