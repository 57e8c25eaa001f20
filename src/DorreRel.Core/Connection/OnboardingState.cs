namespace DorreRel.Core.Connection;

using DorreRel.Core.Models;

/// <summary>
/// The onboarding flow as an explicit state machine. Every state names exactly
/// what's happening, so the UI never shows a generic "processing" bar.
/// </summary>
public abstract record OnboardingState;

/// <summary>Scanning for the Ralvalin5.</summary>
public sealed record DetectingState : OnboardingState;

/// <summary>The adapter is off — onboarding can't proceed.</summary>
public sealed record WifiDisabledState : OnboardingState;

/// <summary>A secured network is being tried.</summary>
/// <param name="Status">The progress line shown while the password is tested.</param>
/// <param name="Detail">Optional extra detail for the progress line.</param>
public sealed record TryingSecuredState(string Status, string? Detail = null) : OnboardingState;

/// <summary>Password prompt for a secured network.</summary>
/// <param name="Ssid">The network the password is for.</param>
/// <param name="ErrorMessage">The error line from a previous attempt, if any.</param>
/// <param name="PrefillPassword">A password shown pre-typed and editable, or null.</param>
public sealed record PasswordEntryState(
    string Ssid,
    string? ErrorMessage = null,
    string? PrefillPassword = null) : OnboardingState;

/// <summary>Device selection: the scan found several routes and the user
/// picks one device.</summary>
public sealed record DeviceSelectionState(
    IReadOnlyList<DiscoveredRoute> Routes) : OnboardingState;

/// <summary>Interface selection for the selected device.</summary>
public sealed record InterfaceSelectionState(
    DiscoveredRoute Device,
    IReadOnlyList<Fl5DeviceInterface> Interfaces) : OnboardingState;

/// <summary>Wired instructions (cable path); <c>AfterReset</c> marks the
/// variant shown after a device reset.</summary>
public sealed record WiredInstructionsState(
    bool AfterReset = false) : OnboardingState;

/// <summary>Wired probing (cable path) — the retry phase while the wired
/// link is checked.</summary>
public sealed record WiredProbingState(string Status, string? Detail = null) : OnboardingState;
