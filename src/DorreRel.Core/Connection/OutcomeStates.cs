using DorreRel.Core.Models;

namespace DorreRel.Core.Connection;

/// <inheritdoc/>
public sealed record DisconnectedState(string? Message = null) : OnboardingState;

/// <inheritdoc/>
public sealed record InternetWifiFailedState(ConnectionMethod Method, string BaseUrl, string Ssid, string Reason) : InternetStateBase(Method, BaseUrl);
/// <inheritdoc/>
public sealed record InternetActiveState(ConnectionMethod Method, string BaseUrl, InternetProvisionMethod Provided, string Summary) : InternetStateBase(Method, BaseUrl);

/// <summary>Error page showing <see cref="Message"/>.</summary>
public sealed record ErrorState(string Message) : OnboardingState;
