/*
 * Models the Wi-Fi network picker: each scanned network is wrapped in a row model whose Detail
 * line sums up security, PC signal and whether the device saw it, and the list screen pairs those
 * rows with scanning state and an optional message. The entry screen carries prefilled SSID and
 * password, error and info text, and whether a password is needed. All three hold values fixed at
 * construction, so a rescan or a new error means building a new instance.
 */
using System.Collections.Generic;
using System.Windows.Input;
using DorreRel.Core.Models;

namespace DorreRel.App.ViewModels;

/// <summary>One network row in the scan-results list; <see cref="SelectCommand"/> opens credential entry for it.</summary>
public sealed partial class WifiNetworkChoiceViewModel(AvailableWifiNetwork network, ICommand selectCommand) : ScreenViewModel
{
    public AvailableWifiNetwork Network { get; } = network;
    public string Ssid => Network.Ssid;
    public bool Supported => Network.Supported;
    public ICommand SelectCommand { get; } = selectCommand;

    public string Detail
    {
        get
        {
            // Unsupported networks skip the rest of the line and show only their security type and
            // the not-supported note.
            if (!Network.Supported) return Network.Security + " — not supported by the Ralvalin5";
            // Open networks show "Open"; secured ones show their security type, or "Secured" when
            // it is "Unknown".
            var parts = new List<string> { Network.Secured ? (Network.Security == "Unknown" ? "Secured" : Network.Security) : "Open" };
            // Signal is listed only when the PC saw the network, e.g. "WPA2  ·  signal 70%  ·
            // Ralvalin5 didn't see it".
            if (Network.SeenByPc) parts.Add($"signal {Network.Signal}%");
            parts.Add(Network.SeenByFl5 ? "Ralvalin5 can see it" : "Ralvalin5 didn't see it");
            return string.Join("  ·  ", parts);
        }
    }
}

public sealed partial class InternetWifiScanViewModel(bool scanning, IReadOnlyList<WifiNetworkChoiceViewModel> networks, string? message, ICommand rescanCommand, ICommand manualCommand, ICommand cancelCommand) : ScreenViewModel
{
    public string Headline => "Choose a Wi-Fi network";
    public string Body => "Pick a network with internet access for the Ralvalin5 to join. To use a phone hotspot, turn it on now and scan again.";
    public bool Scanning { get; } = scanning;
    /// <summary>
    /// Inverse of Scanning, for bindings that need the negated flag.
    /// </summary>
    public bool NotScanning => !Scanning;
    public IReadOnlyList<WifiNetworkChoiceViewModel> Networks { get; } = networks;
    public string? Message { get; } = message;
    /// <summary>
    /// A message stays hidden while a scan is running, even when one is set.
    /// </summary>
    public bool HasMessage => !string.IsNullOrWhiteSpace(Message) && !Scanning;
    public ICommand RescanCommand { get; } = rescanCommand;
    public ICommand ManualCommand { get; } = manualCommand;
    public ICommand CancelCommand { get; } = cancelCommand;
}

public sealed class InternetWifiEntryViewModel(string? prefillSsid, string? prefillPassword, string? errorMessage, string? infoMessage, bool secured, ICommand submitCommand, ICommand scanCommand, ICommand cancelCommand) : ScreenViewModel
{
    public string Headline => "Connect the Ralvalin5 to Wi-Fi";
    /// <summary>
    /// Secured selects the password prompt; otherwise the open-network wording is shown.
    /// </summary>
    public string Body => Secured
        ? "Enter the password for this Wi-Fi network. The Ralvalin5 will join it for internet access."
        : "This network is open — no password is needed. The Ralvalin5 will join it for internet access.";
    public string? PrefillSsid { get; } = prefillSsid;
    public string? PrefillPassword { get; } = prefillPassword;
    public bool Secured { get; } = secured;
    public string? ErrorMessage { get; } = errorMessage;
    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);
    public string? InfoMessage { get; } = infoMessage;
    public bool HasInfo => !string.IsNullOrWhiteSpace(InfoMessage);
    public ICommand SubmitCommand { get; } = submitCommand;
    public ICommand ScanCommand { get; } = scanCommand;
    public ICommand CancelCommand { get; } = cancelCommand;
}
