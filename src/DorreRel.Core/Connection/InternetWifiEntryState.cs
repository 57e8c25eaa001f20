using DorreRel.Core.Models;

namespace DorreRel.Core.Connection;

/// <summary>
/// The SSID/password form, with optional prefilled values and an error or info message.
/// </summary>
public sealed record InternetWifiEntryState(
    ConnectionMethod Method,
    string BaseUrl,
    string? PrefillSsid = null,
    string? PrefillPassword = null,
    string? ErrorMessage = null,
    string? InfoMessage = null,
    bool Secured = true) : InternetStateBase(Method, BaseUrl);
