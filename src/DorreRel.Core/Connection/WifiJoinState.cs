namespace DorreRel.Core.Connection;

/// <summary>
/// Onboarding state for joining an SSID; ShowPressAndHold defaults to true, and the other flags
/// default to false.
/// </summary>
public sealed record WifiJoinState(
    string Status,
    string Ssid,
    bool ManualFallbackAvailable = false,
    bool ShowPressAndHold = true,
    string? StatusHint = null,
    string? Detail = null,
    bool HoldActive = false)
    : OnboardingState;
