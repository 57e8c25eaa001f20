/*
 * Lets the user pick between sharing the PC's internet over the cable and joining the device to a
 * Wi-Fi network; each choice and cancel runs a command supplied by the creator.
 */
using System.Windows.Input;

namespace DorreRel.App.ViewModels;

public sealed partial class InternetChooseMethodViewModel(string? icsSourceLabel, string? icsTargetLabel, ICommand useIcsCommand, ICommand useWifiCommand, ICommand cancelCommand) : ScreenViewModel
{
    public string Headline => "How should the Ralvalin5 get internet?";
    public string IcsSourceLabel { get; } = icsSourceLabel!;
    public string IcsTargetLabel { get; } = icsTargetLabel!;
    /// <summary>
    /// A null target label leaves just "the Ethernet cable. "; otherwise the label is added in
    /// parentheses, e.g. "the Ethernet cable (Ethernet 2). ".
    /// </summary>
    public string IcsBody => "Share this PC's internet (" + IcsSourceLabel + ") with the Ralvalin5 over " + (IcsTargetLabel is null ? "the Ethernet cable. " : $"the Ethernet cable ({IcsTargetLabel}). ") + "Recommended — nothing else to set up. Sharing is turned back off when you disconnect.";
    public string WifiBody => "Or connect the Ralvalin5 to a Wi-Fi network that has internet (including a phone hotspot).";
    public ICommand UseIcsCommand { get; } = useIcsCommand;
    public ICommand UseWifiCommand { get; } = useWifiCommand;
    public ICommand CancelCommand { get; } = cancelCommand;
}
