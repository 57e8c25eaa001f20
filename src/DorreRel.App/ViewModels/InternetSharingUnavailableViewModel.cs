/*
 * Builds the sentences for the sharing-unavailable screen from two optional inputs, falling back
 * to fixed wording when either is missing, and exposes the scan, manual-entry and cancel commands
 * for the Wi-Fi route.
 */
using System.Windows.Input;

namespace DorreRel.App.ViewModels;

/// <summary>
/// The host's internet can't be shared with the Ralvalin5. Offers the alternative
/// (Wi-Fi) route.
/// </summary>
public sealed partial class InternetSharingUnavailableViewModel(string? pcSummary, string? reason, ICommand scanCommand, ICommand manualCommand, ICommand cancelCommand) : ScreenViewModel
{
    public string Headline => "Internet sharing isn't available";
    public string? PcSummary { get; } = pcSummary;
    public string? Reason { get; } = reason;
    /// <summary>
    /// A null summary gives the not-connected sentence; a summary of "Wi-Fi" yields "This PC is
    /// connected to the internet via Wi-Fi."
    /// </summary>
    public string PcLine => PcSummary is null
        ? "This PC isn't connected to the internet."
        : $"This PC is connected to the internet via {PcSummary}.";
    /// <summary>
    /// A null or blank reason gives the generic sentence; otherwise the reason follows a colon.
    /// </summary>
    public string ReasonLine => string.IsNullOrWhiteSpace(Reason)
        ? "It can't be shared with the Ralvalin5."
        : $"It can't be shared with the Ralvalin5: {Reason}";
    public bool HasReason => PcSummary is not null;
    public string AlternativeBody => "You can still provide internet to the Ralvalin5 by connecting it to a Wi-Fi network with internet access (including a phone hotspot).";
    public ICommand ScanCommand { get; } = scanCommand;
    public ICommand ManualCommand { get; } = manualCommand;
    public ICommand CancelCommand { get; } = cancelCommand;
}
