using DorreRel.Core.Models;

namespace DorreRel.Core.Connection;

/// <summary>
/// The modem's Wi-Fi survey — list of visible networks, or a scanning spinner, or a message.
/// </summary>
public sealed record InternetWifiScanState(
    ConnectionMethod Method,
    string BaseUrl,
    bool Scanning,
    IReadOnlyList<AvailableWifiNetwork> Networks,
    string? Message = null) : InternetStateBase(Method, BaseUrl);
