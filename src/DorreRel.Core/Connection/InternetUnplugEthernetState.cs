using DorreRel.Core.Models;

namespace DorreRel.Core.Connection;

/// <summary>
/// Waiting for the modem to join the Wi-Fi — unplug Ethernet, please.
/// </summary>
public sealed record InternetUnplugEthernetState(
    ConnectionMethod Method,
    string BaseUrl,
    string Ssid,
    string WifiAddress,
    bool PcOnNetwork) : InternetStateBase(Method, BaseUrl);
