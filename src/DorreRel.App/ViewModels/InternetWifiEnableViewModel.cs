using System.Windows.Input;

namespace DorreRel.App.ViewModels;

/// <summary>
/// Pause before the Ralvalin5 joins the picked network, so the user can turn it on
/// (for example a phone hotspot) and then continue.
/// </summary>
public sealed class InternetWifiEnableViewModel(string ssid, ICommand continueCommand, ICommand cancelCommand) : ScreenViewModel
{
    public string Ssid { get; } = ssid;
    public string Headline => "Turn on the network now";
    /// <summary>
    /// This screen only holds text and commands; the join is left to whoever supplies
    /// ContinueCommand.
    /// </summary>
    public string Body => $"The Ralvalin5 will try to join “{Ssid}”. If it isn't on yet, turn it on now (for example, enable your phone's hotspot), then continue.";
    public ICommand ContinueCommand { get; } = continueCommand;
    public ICommand CancelCommand { get; } = cancelCommand;
}
