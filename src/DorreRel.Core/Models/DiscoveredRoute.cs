namespace DorreRel.Core.Models;

/// <summary>One way of reaching a device found online. <see cref="DeviceBaseUrl"/> is where the device
/// answers on this route; for a Wi-Fi route <see cref="Ssid"/>/<see cref="Bssid"/> name the network it
/// was found on. <see cref="Interfaces"/> carries every address the device answers at.</summary>
public sealed record DiscoveredRoute(
    RouteKind Kind,
    string Label,
    string Detail,
    bool Networked,
    string? Ssid = null,
    string? Bssid = null,
    string? DeviceBaseUrl = null,
    IReadOnlyList<Fl5DeviceInterface>? Interfaces = null);
