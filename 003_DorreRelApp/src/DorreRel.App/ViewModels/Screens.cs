using System;
using System.Collections.Generic;
using System.Windows.Input;
using DorreRel.Core.Models;

namespace DorreRel.App.ViewModels
{
    // Marker base. The single window swaps between these via a ContentControl + DataTemplates.
    public abstract class ScreenViewModel
    {
        protected ScreenViewModel() { }
    }

    public sealed class DetectingViewModel : ScreenViewModel { }

    public sealed class RouteChoiceViewModel : ScreenViewModel
    {
        public RouteChoiceViewModel(string label, string detail, ICommand connectCommand)
        {
            Label = label;
            Detail = detail;
            ConnectCommand = connectCommand;
        }

        public string Label { get; }
        public string Detail { get; }
        public ICommand ConnectCommand { get; }
    }

    public sealed class DeviceSelectionViewModel : ScreenViewModel
    {
        public DeviceSelectionViewModel(IReadOnlyList<RouteChoiceViewModel> routes, ICommand deviceMissingCommand)
        {
            Routes = routes;
            DeviceMissingCommand = deviceMissingCommand;
        }

        public IReadOnlyList<RouteChoiceViewModel> Routes { get; }
        public ICommand DeviceMissingCommand { get; }

        public string Headline => Routes.Count <= 1 ? "Ralvalin5 found" : "Select your Ralvalin5";

        public string SubText => Routes.Count <= 1
            ? "Choose the connection to use. If this isn't your device, you can set yours up over its own Wi-Fi."
            : "We found more than one way to reach a Ralvalin5. Choose which connection to use.";
    }

    /// <summary>Every reachable interface of the one confirmed Ralvalin5, to pick between.</summary>
    public sealed class InterfaceSelectionViewModel : ScreenViewModel
    {
        public InterfaceSelectionViewModel(IReadOnlyList<RouteChoiceViewModel> interfaces, ICommand backCommand)
        {
            Interfaces = interfaces;
            BackCommand = backCommand;
        }

        public IReadOnlyList<RouteChoiceViewModel> Interfaces { get; }
        public ICommand BackCommand { get; }

        public string Headline => "Choose a connection";

        public string SubText => "This Ralvalin5 is reachable more than one way right now. Pick which interface to use.";
    }

    public sealed class WiredInstructionsViewModel : ScreenViewModel
    {
        public WiredInstructionsViewModel(bool afterReset, ICommand continueCommand, ICommand cancelCommand)
        {
            AfterReset = afterReset;
            ContinueCommand = continueCommand;
            CancelCommand = cancelCommand;
        }

        public bool AfterReset { get; }

        public string Headline => "Connect the Ethernet cable";

        public string Body => "Plug one end of the Ethernet cable into the Ralvalin5 and the other into your laptop. Wait a few seconds for the link light to come on, then continue.";

        public ICommand ContinueCommand { get; }
        public ICommand CancelCommand { get; }
    }

    public sealed class WiredProbingViewModel : ScreenViewModel
    {
        public WiredProbingViewModel(string status, ICommand cancelCommand, string? detail = null)
        {
            Status = status;
            CancelCommand = cancelCommand;
            Detail = detail;
        }

        public string Status { get; }
        public string? Detail { get; }
        public bool HasDetail => !string.IsNullOrWhiteSpace(Detail);
        public ICommand CancelCommand { get; }
    }

    public sealed class WiredResetViewModel : ScreenViewModel
    {
        public WiredResetViewModel(int attemptCount, string message, ICommand retryCommand, ICommand cancelCommand)
        {
            AttemptCount = attemptCount;
            Message = message;
            RetryCommand = retryCommand;
            CancelCommand = cancelCommand;
        }

        public int AttemptCount { get; }
        public string Message { get; }

        public string Headline => "Reset the Ralvalin5 network";

        public string Body => "Press and hold the reset button on the Ralvalin5 until the STATUS LED blinks twice (~5s). This resets the device hostname and puts eth0 back on DHCP. Then retry.";

        public ICommand RetryCommand { get; }
        public ICommand CancelCommand { get; }
    }

    public sealed class WifiDisabledViewModel : ScreenViewModel
    {
        public WifiDisabledViewModel(ICommand retryCommand, ICommand cancelCommand)
        {
            RetryCommand = retryCommand;
            CancelCommand = cancelCommand;
        }

        public string Headline => "Turn on Wi-Fi";

        public string Body => "Wi-Fi appears to be turned off on this laptop. Enable Wi-Fi, then retry so we can find the Ralvalin5's own network.";

        public ICommand RetryCommand { get; }
        public ICommand CancelCommand { get; }
    }

    public sealed class TryingSecuredViewModel : ScreenViewModel
    {
        public TryingSecuredViewModel(string status, ICommand cancelCommand, string? detail = null)
        {
            Status = status;
            CancelCommand = cancelCommand;
            Detail = detail;
        }

        public string Status { get; }
        public string? Detail { get; }
        public bool HasDetail => !string.IsNullOrWhiteSpace(Detail);
        public ICommand CancelCommand { get; }
    }

    // Collects the WPA password for a broadcasting-but-secured Ralvalin5 Wi-Fi.
    public sealed class PasswordEntryViewModel : ScreenViewModel
    {
        public PasswordEntryViewModel(string ssid, string? errorMessage, string? prefillPassword,
            ICommand submitCommand, ICommand dontKnowCommand, ICommand cancelCommand)
        {
            Ssid = ssid;
            ErrorMessage = errorMessage;
            PrefillPassword = prefillPassword;
            SubmitCommand = submitCommand;
            DontKnowCommand = dontKnowCommand;
            CancelCommand = cancelCommand;
        }

        public string Ssid { get; }
        public string? ErrorMessage { get; }
        public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);
        public string? PrefillPassword { get; }

        public string Headline => "Enter the Ralvalin5 Wi-Fi password";

        public string Body => $"“{Ssid}” is broadcasting but secured. Enter its Wi-Fi password to connect. " +
                              "If you don't know it, choose “I don't know the password” and we'll walk you through pressing the Wi-Fi button to open the network instead.";

        public ICommand SubmitCommand { get; }
        public ICommand DontKnowCommand { get; }
        public ICommand CancelCommand { get; }
    }

    public sealed class WifiJoinViewModel : ScreenViewModel
    {
        public WifiJoinViewModel(string status, string ssid, bool manualFallbackAvailable, bool showPressAndHold,
            ICommand retryCommand, ICommand cancelCommand, string? statusHint, string? detail = null)
        {
            Status = status;
            Ssid = ssid;
            ManualFallbackAvailable = manualFallbackAvailable;
            ShowPressAndHold = showPressAndHold;
            RetryCommand = retryCommand;
            CancelCommand = cancelCommand;
            StatusHint = statusHint;
            Detail = detail;
        }

        public string Status { get; }
        // Extra hint shown under the status line. Null when there's nothing to say.
        public string? StatusHint { get; }
        public string? Detail { get; }
        public bool HasDetail => !string.IsNullOrWhiteSpace(Detail);
        public string Ssid { get; }
        public bool ManualFallbackAvailable { get; }
        // Gates the long-press panel.
        public bool ShowPressAndHold { get; }

        public string Headline => "Join the Ralvalin5 Wi-Fi";

        public string Body => ManualFallbackAvailable
            ? $"Join the \"{Ssid}\" network yourself - its password is printed on a sticker on the device. " +
              "If it won't appear in your Wi-Fi list on its own, hold the Ralvalin5's Wi-Fi button for at least five seconds, " +
              $"then join it from your computer's Wi-Fi menu. This page stays open - choose \"{ApBelliOwned.PasswordEntryDontKnowText}\" below to continue."
            : $"Join the \"{Ssid}\" network. While manual Ralvalin5 Wi-Fi is disabled, this app can't join it " +
              "automatically - hold the Ralvalin5's Wi-Fi button for at least five seconds (see the device's Wi-Fi menu mode), " +
              "then join it yourself from your computer's Wi-Fi menu, or cancel.";

        public ICommand RetryCommand { get; }
        public ICommand CancelCommand { get; }
    }

    public sealed class ConnectedViewModel : ScreenViewModel
    {
        public ConnectedViewModel(ConnectionMethod method, string baseUrl, bool mock, bool deviceHasInternet,
            bool activeInternet, ICommand disconnectCommand, ICommand getInternetCommand)
        {
            Method = method;
            BaseUrl = baseUrl;
            ModeLabel = mock ? "Mock mode (simulation, not real hardware)" : "Live mode";
            DeviceHasInternet = deviceHasInternet;
            ActiveInternet = activeInternet;
            DisconnectCommand = disconnectCommand;
            GetInternetCommand = getInternetCommand;
        }

        public ConnectionMethod Method { get; }
        public string BaseUrl { get; }
        public string ModeLabel { get; }

        /// <summary>True when the device itself reports its own upstream internet connection.</summary>
        public bool DeviceHasInternet { get; }

        /// <summary>
        /// True when this app's own active step is what's providing internet right now,
        /// independent of whatever DeviceHasInternet says.
        /// </summary>
        public bool ActiveInternet { get; }

        /// <summary>True when either the device's own upstream OR this app's own active step gives the internet.</summary>
        public bool InternetKnown => DeviceHasInternet || ActiveInternet;

        public string MethodLabel => Method == ConnectionMethod.DirectEthernet
            ? (InternetKnown ? "Connected directly by Ethernet" : "Connected by Ethernet - needs internet")
            : (InternetKnown ? "Connected via the Ralvalin5's own Wi-Fi" : "Connected via the Ralvalin5's own Wi-Fi - needs internet");

        public string Headline => InternetKnown ? "You're connected" : "Ralvalin5 found - needs internet";

        public string Body => Method == ConnectionMethod.DirectEthernet
            ? $"Reached at {BaseUrl}. {(DeviceHasInternet ? "This Ralvalin5 has internet through its Ethernet uplink." : "This Ralvalin5 has no internet of its own. Unplug the Ethernet cable only once you've confirmed its Wi-Fi or Area 51 is up - if both are down, plugging back in does reach it, but restarts its boot and re-runs the slow setup sequence.")}"
            : $"Reached at {BaseUrl} over its Wi-Fi hotspot.{(DeviceHasInternet ? " This Ralvalin5 has its own internet, so you shouldn't need to plug in Ethernet at all - the Ethernet port is useful when internet isn't available over Wi-Fi. This app won't use Ethernet at all during setup while you're already connected over Wi-Fi." : " This Ralvalin5 has no internet of its own, which this app exists to enable - it won't change which way you're connected unless you ask it to below. If you've decided to stay on Wi-Fi and still plug in Ethernet, this app will stay on Wi-Fi and merely share your laptop's internet connection over that cable instead.")}";

        public ICommand DisconnectCommand { get; }
        public ICommand GetInternetCommand { get; }
    }

    public sealed class InternetCheckingViewModel : ScreenViewModel
    {
        public InternetCheckingViewModel(string status, string? detail, ICommand cancelCommand)
        {
            Status = status;
            Detail = detail;
            CancelCommand = cancelCommand;
        }

        public string Status { get; }
        public string? Detail { get; }
        public ICommand CancelCommand { get; }
    }

    public sealed class InternetChooseMethodViewModel : ScreenViewModel
    {
        public InternetChooseMethodViewModel(string icsSourceLabel, string icsTargetLabel,
            ICommand chooseIcsCommand, ICommand chooseWifiJoinCommand, ICommand cancelCommand)
        {
            IcsSourceLabel = icsSourceLabel;
            IcsTargetLabel = icsTargetLabel;
            ChooseIcsCommand = chooseIcsCommand;
            ChooseWifiJoinCommand = chooseWifiJoinCommand;
            CancelCommand = cancelCommand;
        }

        public string IcsSourceLabel { get; }
        public string IcsTargetLabel { get; }
        public ICommand ChooseIcsCommand { get; }
        public ICommand ChooseWifiJoinCommand { get; }
        public ICommand CancelCommand { get; }

        public string Headline => "Give this Ralvalin5 internet";

        public string Body => "This Ralvalin5 has no internet of its own to get software updates, check the time, or similar. " +
                              "Cable it to your laptop's own internet - possible while it's already reachable over its Wi-Fi, " +
                              "so unplugging is safe - or give it your own Wi-Fi network instead, either straight over the cable " +
                              "(this cut Wi-Fi over before - verified 2026-07-05 - tap Cancel instead if you're still on the AP " +
                              "and can't come back) or by joining that network over the cable first, then plugging back in while " +
                              "staying on Wi-Fi for the whole time.";
    }

    public sealed class InternetWorkingViewModel : ScreenViewModel
    {
        public InternetWorkingViewModel(string status, string? detail, ICommand cancelCommand)
        {
            Status = status;
            Detail = detail;
            CancelCommand = cancelCommand;
        }

        public string Status { get; }
        public string? Detail { get; }
        public ICommand CancelCommand { get; }
    }

    public sealed class InternetSharingUnavailableViewModel : ScreenViewModel
    {
        public InternetSharingUnavailableViewModel(string pcSummary, string reason,
            ICommand scanWifiCommand, ICommand enterWifiCommand, ICommand cancelCommand)
        {
            PcSummary = pcSummary;
            Reason = reason;
            ScanWifiCommand = scanWifiCommand;
            EnterWifiCommand = enterWifiCommand;
            CancelCommand = cancelCommand;
        }

        public string PcSummary { get; }
        public string Reason { get; }
        public ICommand ScanWifiCommand { get; }
        public ICommand EnterWifiCommand { get; }
        public ICommand CancelCommand { get; }

        public string Headline => "Can't share this laptop's internet over this cable";

        public string Body => "The cable is fine - it's just plugged into a port that can't share its connection. That's usually a third \"USB_BR_1\" port on the official Ralvalin5 Mini Dock specifically: it's wired as its own separate network segment, completely independent of the other two - work it out through experimentation \"pulling cables - as found 2026-07-05\". " + Reason + "\n\nYour laptop is on " + PcSummary + ". Give the Ralvalin5 its own internet instead - look for this laptop's current network below, or type its SSID:";
    }

    /// <summary>Scanning / results of the nearby-network scan. Tapping a network drops into
    /// <see cref="InternetWifiEntryViewModel"/> with that SSID prefilled.</summary>
    public sealed class InternetWifiScanViewModel : ScreenViewModel
    {
        public InternetWifiScanViewModel(bool scanning,
            IReadOnlyList<WifiNetworkChoiceViewModel> networks, string? message,
            ICommand rescanCommand, ICommand enterManuallyCommand, ICommand cancelCommand)
        {
            Scanning = scanning;
            Networks = networks;
            Message = message;
            RescanCommand = rescanCommand;
            EnterManuallyCommand = enterManuallyCommand;
            CancelCommand = cancelCommand;
        }

        /// <summary>True while the device is actively running the scan.</summary>
        public bool Scanning { get; }

        /// <summary>Empty while <see cref="Scanning"/>, or when the scan found nothing.</summary>
        public IReadOnlyList<WifiNetworkChoiceViewModel> Networks { get; }

        /// <summary>Why <see cref="NoNetworks"/> is true, when it is - null otherwise.</summary>
        public string? Message { get; }

        public bool NoNetworks => !Scanning && Networks.Count == 0;

        public ICommand RescanCommand { get; }
        public ICommand EnterManuallyCommand { get; }
        public ICommand CancelCommand { get; }

        public string Headline => "Ralvalin5 nearby Wi-Fi";

        public string Body => Scanning
            ? "Scanning on the Ralvalin5 - this takes about ten seconds…"
            : Networks.Count > 0
                ? "These networks were nearby. Tap yours, then enter its Wi-Fi password."
                : (Message ?? "Nearby network scan found nothing this time.");
    }

    /// <summary>The "give the Ralvalin5 Wi-Fi" form.</summary>
    public sealed class InternetWifiEntryViewModel : ScreenViewModel
    {
        public InternetWifiEntryViewModel(string? prefillSsid, string? prefillPassword,
            string? errorMessage, string? infoMessage, bool? secured,
            ICommand submitCommand, ICommand scanWifiCommand, ICommand cancelCommand)
        {
            PrefillSsid = prefillSsid;
            PrefillPassword = prefillPassword;
            ErrorMessage = errorMessage;
            InfoMessage = infoMessage;
            Secured = secured;
            SubmitCommand = submitCommand;
            ScanWifiCommand = scanWifiCommand;
            CancelCommand = cancelCommand;
        }

        public string? PrefillSsid { get; }
        public string? PrefillPassword { get; }
        public string? ErrorMessage { get; }
        public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);

        /// <summary>Informational context - a message here, not an error.</summary>
        public string? InfoMessage { get; }
        public bool HasInfo => !string.IsNullOrWhiteSpace(InfoMessage);

        /// <summary>Null = plain SSID entry; true/false = this laptop's own current network,
        /// detected as secured or open - drives the headline/body copy below.</summary>
        public bool? Secured { get; }

        public ICommand SubmitCommand { get; }
        public ICommand ScanWifiCommand { get; }
        public ICommand CancelCommand { get; }

        public string Headline => Secured switch
        {
            true => "Detected your laptop's Wi-Fi",
            false => "Detected an open Wi-Fi network",
            _ => "Give the Ralvalin5 your Wi-Fi",
        };

        public string Body => Secured switch
        {
            true => "This laptop's own current Wi-Fi network - confirmed back from Windows's own credential store, not typed by hand. Your saved password is prefilled, editable - just click Connect to test the Ralvalin5 itself gets this network.",
            false => "This laptop's current Wi-Fi network has no password - open, no encryption. Confirm the SSID, then click Connect - no password needed, none will be submitted.",
            _ => "Enter the Wi-Fi network's own name and password - the same credentials this laptop would use to join it itself. It'll be joined as an open network if nothing comes back secured, and as a secured one automatically if it turns out to be - you don't need to know which in advance.",
        };
    }

    public sealed class WifiNetworkChoiceViewModel
    {
        public WifiNetworkChoiceViewModel(AvailableWifiNetwork network, ICommand selectCommand)
        {
            Network = network;
            SelectCommand = selectCommand;
        }

        public AvailableWifiNetwork Network { get; }
        public ICommand SelectCommand { get; }
        public string Ssid => Network.Ssid;
        public int SignalPercent => Network.SignalPercent;
        public string SignalText => Network.SignalPercent + "%";
        public bool Supported => Network.Supported;
        public string SecurityLabel
        {
            get
            {
                if (Network.AuthAlgorithm is null) return "not supported by this device";
                if (Network.AuthAlgorithm == AvailableWifiNetwork.AuthOpen) return "open";
                var wpa = Network.AuthAlgorithm.Contains("OPEN", StringComparison.OrdinalIgnoreCase)
                    ? "Open"
                    : (Network.AuthAlgorithm.Contains("PSK", StringComparison.OrdinalIgnoreCase) ? "WPA" : "WPA");
                if (Network.PmfEnabled) wpa += "3";
                else wpa += "/WPA2";
                return Network.Password.StartsWith("SAE:", StringComparison.OrdinalIgnoreCase) || Network.AuthAlgorithm.Contains("SAE")
                    ? "WPA3"
                    : Network.PmfEnabled ? "WPA3" : wpa;
            }
        }
    }

    public sealed class InternetWifiEnableViewModel : ScreenViewModel
    {
        public InternetWifiEnableViewModel(string? ssid, ICommand continueCommand, ICommand cancelCommand)
        {
            Ssid = ssid;
            ContinueCommand = continueCommand;
            CancelCommand = cancelCommand;
        }

        public string? Ssid { get; }
        public ICommand ContinueCommand { get; }
        public ICommand CancelCommand { get; }

        public string Headline => "Give the Ralvalin5 your Wi-Fi";

        public string Body => Ssid is null
            ? "This Ralvalin5 has no Wi-Fi credentials saved - go join its own AP (Ralvalin5) first, then enable Wi-Fi setup mode again."
            : $"The Ralvalin5 will connect to \"{Ssid}\" - the network this laptop's Wi-Fi is already joined to and getting internet on right now - so you can unplug the cable once you see the Ralvalin5's Wi-Fi LED turn solid.";
    }

    public sealed class InternetUnplugEthernetViewModel : ScreenViewModel
    {
        public InternetUnplugEthernetViewModel(string ssid, string? pcOnNetwork, ICommand confirmCommand, ICommand cancelCommand)
        {
            Ssid = ssid;
            PcOnNetwork = pcOnNetwork;
            ConfirmCommand = confirmCommand;
            CancelCommand = cancelCommand;
        }

        public string Ssid { get; }
        public string? PcOnNetwork { get; }
        public bool PcAlreadyOnNetwork => !string.IsNullOrWhiteSpace(PcOnNetwork);
        public ICommand ConfirmCommand { get; }
        public ICommand CancelCommand { get; }

        public string Headline => "Unplug the Ethernet cable now";

        public string Body => $"The Ralvalin5 has joined \"{Ssid}\" and its Wi-Fi LED has gone solid. Unplug the Ethernet cable only " +
            (PcAlreadyOnNetwork
                ? $"once the Ralvalin5's own Wi-Fi LED is solid - this laptop is already confirmed on \"{Ssid}\" with internet, so confirm \"{Ssid}\" is actually listed as one of the devices this laptop is connected to on this device's web page, or keep one device (0-9) connected through the Mini Dock app if that's easier to check, then hit Open area 51 on the device's web page. Unplugging before confirming the device/hub actually sees it can leave the device unreachable at all - there's not enough signal to tell for sure that a previously-good device (or a device has shown 4-7 and now shows internet everywhere) has broken, and replugging the cable doesn't reliably revive it either."
                : $"before this PC has actually confirmed it's on that network - confirmation doesn't arrive instantly. Completion notifications from this device can only reach this laptop over the old Ethernet link, so unplugging too early means missing them - there's not enough signal to tell for sure that a previously-good device (or a device has shown 4-7 and now shows internet everywhere) has broken, and replugging the cable doesn't reliably revive it either.");
    }

    public sealed class InternetWifiFailedViewModel : ScreenViewModel
    {
        public InternetWifiFailedViewModel(string ssid, string? reason, ICommand retryCommand, ICommand cancelCommand)
        {
            Ssid = ssid;
            Reason = reason;
            RetryCommand = retryCommand;
            CancelCommand = cancelCommand;
        }

        public string Ssid { get; }
        public string? Reason { get; }
        public bool HasReason => !string.IsNullOrWhiteSpace(Reason);
        public ICommand RetryCommand { get; }
        public ICommand CancelCommand { get; }

        public string Headline => "Couldn't give the Ralvalin5 that Wi-Fi";
    }

    public sealed class InternetActiveViewModel : ScreenViewModel
    {
        public InternetActiveViewModel(string provided, string? summary, ICommand stopCommand, ICommand cancelCommand)
        {
            Provided = provided;
            Summary = summary;
            StopCommand = stopCommand;
            CancelCommand = cancelCommand;
        }

        public string Provided { get; }
        public string? Summary { get; }
        public bool HasSummary => !string.IsNullOrWhiteSpace(Summary);
        public ICommand StopCommand { get; }
        public ICommand CancelCommand { get; }

        public string Headline => "Internet sharing active";

        public string Body => "The Ralvalin5 should be able to reach the internet now over its cable to this laptop.";
    }

    public sealed class DisconnectedViewModel : ScreenViewModel
    {
        public DisconnectedViewModel(string message, ICommand reconnectCommand, ICommand quitCommand)
        {
            Message = message;
            ReconnectCommand = reconnectCommand;
            QuitCommand = quitCommand;
        }

        public string Message { get; }
        public ICommand ReconnectCommand { get; }
        public ICommand QuitCommand { get; }

        public string Headline => "Ralvalin5 disconnected";
    }

    public sealed class ErrorViewModel : ScreenViewModel
    {
        public ErrorViewModel(string message, ICommand retryCommand)
        {
            Message = message;
            RetryCommand = retryCommand;
        }

        public string Message { get; }
        public ICommand RetryCommand { get; }

        public string Headline => "Something went wrong";
    }
}
