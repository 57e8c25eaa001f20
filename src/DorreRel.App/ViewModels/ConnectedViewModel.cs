/*
 * Screen model for the connected state, built once with fixed connection details plus disconnect
 * and get-internet commands from its creator. Refresh is not handled here: RefreshCommand only
 * raises RefreshRequested, so the creator must subscribe for it to do anything. The browser
 * command opens BaseUrl through the shell.
 */
using System.Diagnostics;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using DorreRel.Core.Models;

namespace DorreRel.App.ViewModels;

public sealed partial class ConnectedViewModel : ScreenViewModel
{
    public ConnectedViewModel(ConnectionMethod method, string baseUrl, bool isMock, bool deviceHasInternet, InternetProvisionMethod? activeInternet, ICommand disconnectCommand, ICommand getInternetCommand)
    {
        Method = method;
        BaseUrl = baseUrl;
        IsMock = isMock;
        DeviceHasInternet = deviceHasInternet;
        ActiveInternet = activeInternet;
        DisconnectCommand = disconnectCommand;
        GetInternetCommand = getInternetCommand;
        // With no subscriber on RefreshRequested, the null-conditional makes the command a no-op.
        RefreshCommand = new RelayCommand(() => RefreshRequested?.Invoke());
        OpenInBrowserCommand = new RelayCommand(OpenInBrowser);
    }

    public ConnectionMethod Method { get; }
    public string BaseUrl { get; }
    public bool IsMock { get; }
    public bool DeviceHasInternet { get; }
    public InternetProvisionMethod? ActiveInternet { get; }
    /// <summary>
    /// Wired and WiFi get their own labels; any other method falls through to the network label.
    /// </summary>
    public string MethodLabel => Method switch
    {
        ConnectionMethod.Wired => "Wired (Ethernet)",
        ConnectionMethod.WiFi => "Wi-Fi (Ralvalin5 AP)",
        _ => "Network (ralvalin5.local)",
    };
    public bool GetInternetEnabled => true;
    public string GetInternetLabel => InternetKnown ? "Internet active" : "Get internet (firmware)";
    /// <summary>
    /// The hotspot reminder shows only when internet was provided by StaJoin.
    /// </summary>
    public bool HotspotReminderVisible => ActiveInternet == InternetProvisionMethod.StaJoin;
    public string HotspotReminderText => "The Ralvalin5 is using the Wi-Fi network you turned on for internet. You can turn it off once the firmware update finishes.";
    public ICommand DisconnectCommand { get; }
    public ICommand GetInternetCommand { get; }
    public ICommand RefreshCommand { get; }
    public event Action? RefreshRequested;
    public ICommand OpenInBrowserCommand { get; }

    private void OpenInBrowser()
    {
        // A blank URL is ignored rather than handed to the shell.
        if (string.IsNullOrWhiteSpace(BaseUrl)) return;
        try
        {
            // UseShellExecute lets the shell open the URL with the default handler instead of
            // trying to start it as an executable; launch failures are swallowed below.
            Process.Start(new ProcessStartInfo(BaseUrl) { UseShellExecute = true });
        }
        catch
        {
            // Non-fatal
        }
    }
}
