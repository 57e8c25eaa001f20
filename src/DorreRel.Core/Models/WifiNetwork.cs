namespace DorreRel.Core.Models;

/// <summary>A visible Wi-Fi network -- SSID-first, with the access point's BSSID kept as an optional disambiguator
/// (several access points may advertise the same name).</summary>
public sealed record WifiNetwork(
    /// <summary>The network's SSID (name).</summary>
    string Ssid,
    /// <summary>A BSSID identifying the specific access point broadcasting this network, when one is reported.</summary>
    string? Bssid = null,
    /// <summary>The reported signal strength (0 = not reported).</summary>
    int SignalStrength = 0,
    /// <summary>Whether clients need credentials to join.</summary>
    bool Secured = false);
