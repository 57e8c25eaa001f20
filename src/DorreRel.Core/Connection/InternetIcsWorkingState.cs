using DorreRel.Core.Models;

namespace DorreRel.Core.Connection;

/// <summary>
/// Internet method with ICS enabled.
/// </summary>
public sealed record InternetIcsWorkingState(
    ConnectionMethod Method,
    string BaseUrl,
    string Status,
    string? Detail = null) : InternetStateBase(Method, BaseUrl);
