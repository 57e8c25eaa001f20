/*
 * Immutable records that carry network state: device link flags, a wired configuration snapshot,
 * host interface details, internet-sharing capability and visible Wi-Fi networks, with no logic
 * except the computed interface label.
 */
namespace DorreRel.Core.Models;

public sealed record Fl5DeviceNetwork(
    bool Wired,
    bool Wifi,
    string WifiSsid,
    string? WiredAddress = null);

public sealed record Fl5WiredSnapshot(
    string Hostname,
    bool DhcpEnabled,
    IpConfig? RawIpConfig = null,
    bool EnableAp = false,
    bool EnableSsid = false);

public sealed record NetworkInterfaceInfo(
    string Id,
    string Name,
    string Description,
    bool HasInternet,
    bool IsWireless,
    bool IsUp,
    string? NetworkName = null,
    bool IsDomainNetwork = false)
{
    /// <summary>
    /// Prefers the network name in curly quotes, e.g. Ethernet “Office”; otherwise it appends the
    /// description in parentheses only when it is non-blank and differs from Name, so Name
    /// "Ethernet" with Description "Ethernet" yields just "Ethernet".
    /// </summary>
    public string Label =>
        string.IsNullOrWhiteSpace(NetworkName)
            ? string.IsNullOrWhiteSpace(Description) || Description == Name
                ? Name
                : $"{Name} ({Description})"
            : $"{Name} “{NetworkName}”";
}

public sealed record InternetProvisioningCapability(
    bool IcsAvailable,
    string? IcsBlockedReason,
    string? IcsSourceLabel,
    bool WifiJoinAvailable,
    string? IcsTargetLabel = null);

public sealed record AvailableWifiNetwork(
    string Ssid,
    int Signal,
    string Security,
    bool Secured,
    bool Supported,
    bool SeenByPc,
    bool SeenByFl5);
