using DorreRel.Core.Models;

namespace DorreRel.Core.Connection;

/// <summary>
/// Mid-enable: waiting to see whether the modem joined this Wi-Fi.
/// </summary>
public sealed record InternetWifiEnableState(
    ConnectionMethod Method,
    string BaseUrl,
    string Ssid) : InternetStateBase(Method, BaseUrl);
