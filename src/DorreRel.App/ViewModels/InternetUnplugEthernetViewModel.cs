using System.Windows.Input;

namespace DorreRel.App.ViewModels;

/// <summary>
/// The Ralvalin5 is joined to a Wi-Fi network but its Ethernet cable is still plugged
/// in, so it won't use the Wi-Fi one for internet. The user must unplug.
/// </summary>
public sealed class InternetUnplugEthernetViewModel(string ssid, bool pcOnNetwork, ICommand continueCommand, ICommand cancelCommand) : ScreenViewModel
{
    public string Ssid { get; } = ssid;
    public bool PcOnNetwork { get; } = pcOnNetwork;
    public string Headline => "Unplug the Ethernet cable";
    /// <summary>
    /// Ssid is inserted as given inside curly quotes; a null Ssid leaves the quotes empty.
    /// </summary>
    public string Body => $"The Ralvalin5 joined “{Ssid}”, but it won't use Wi-Fi for internet while its Ethernet cable is plugged in. Disconnect the Ethernet cable from the Ralvalin5 to make it use the Wi-Fi internet connection.";
    /// <summary>
    /// When PcOnNetwork is true, the PC already shares the Ralvalin5's Wi-Fi, so the text doesn't
    /// mention switching the PC.
    /// </summary>
    public string FollowUp => PcOnNetwork
        ? $"This PC is already on “{Ssid}”, so the app will keep talking to the Ralvalin5 over Wi-Fi."
        : $"The app will then find the Ralvalin5 on “{Ssid}”, connecting this PC's Wi-Fi to “{Ssid}” if needed.";
    public ICommand ContinueCommand { get; } = continueCommand;
    public ICommand CancelCommand { get; } = cancelCommand;
}
