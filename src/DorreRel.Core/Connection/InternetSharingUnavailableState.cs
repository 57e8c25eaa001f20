using DorreRel.Core.Models;

namespace DorreRel.Core.Connection;

/// <summary>
/// Internet method though PC sharing is unavailable, with the reason to show the user.
/// </summary>
public sealed record InternetSharingUnavailableState(
    ConnectionMethod Method,
    string BaseUrl,
    string PcSummary,
    string Reason) : InternetStateBase(Method, BaseUrl);
