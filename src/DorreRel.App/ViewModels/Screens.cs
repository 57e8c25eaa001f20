/*
 * Defines the screen view models the main window switches between. Each one holds the values and
 * commands MainViewModel.Map passes in, plus fixed or derived display text. Constructors only
 * store their arguments, and derived members such as HasDetail, HasError and the Headline/SubText
 * pairs are recomputed from those values on every read. The partial classes shown here add only
 * computed text or flags over properties declared in their other parts. To show different values
 * on screen, Map builds a new instance rather than changing an existing one.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using DorreRel.Core.Models;

namespace DorreRel.App.ViewModels
{
    // Marker base. The single window swaps between these via a ContentControl + DataTemplates.
    public abstract class ScreenViewModel
    {
        /// <summary>
        /// Protected so that only derived screens are created; it holds no state and serves as the
        /// common type of MainViewModel.CurrentScreen.
        /// </summary>
        protected ScreenViewModel() { }
    }

    /// <summary>
    /// Carries no data or commands; Map uses it both for DetectingState and for any state it does
    /// not recognise.
    /// </summary>
    public sealed class DetectingViewModel : ScreenViewModel { }

    public sealed class RouteChoiceViewModel : ScreenViewModel
    {
        /// <summary>
        /// Used both for device routes and for interface choices. For an interface, Detail holds
        /// its address, and ConnectCommand already closes over the specific route or interface.
        /// </summary>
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
        public DeviceSelectionViewModel(IReadOnlyList<RouteChoiceViewModel> routes, ICommand deviceMissingCommand, ICommand chooseWiredCommand)
        {
            Routes = routes;
            DeviceMissingCommand = deviceMissingCommand;
            ChooseWiredCommand = chooseWiredCommand;
        }

        public IReadOnlyList<RouteChoiceViewModel> Routes { get; }
        public ICommand DeviceMissingCommand { get; }
        public ICommand ChooseWiredCommand { get; }

        /// <summary>
        /// One route or fewer gets the single-device wording: 1 route shows "Ralvalin5 found", 3
        /// routes show "Select your Ralvalin5". An empty list also takes the first branch.
        /// </summary>
        public string Headline => Routes.Count <= 1 ? "Ralvalin5 found" : "Select your Ralvalin5";

        public string SubText => Routes.Count <= 1
            ? "Choose the connection to use. If this isn't your device, you can set yours up over its own Wi-Fi."
            : "We found more than one way to reach a Ralvalin5. Choose which connection to use.";
    }

    /// <summary>Every reachable interface of the one confirmed Ralvalin5, to pick between.</summary>
    public sealed class InterfaceSelectionViewModel : ScreenViewModel
    {
        /// <summary>
        /// Headline and SubText are fixed; only the interface list and BackCommand vary between
        /// instances.
        /// </summary>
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

        /// <summary>
        /// Stored for the view; the Headline and Body here read the same whether or not a reset
        /// came before.
        /// </summary>
        public bool AfterReset { get; }

        public string Headline => "Connect the Ethernet cable";

        public string Body => "Plug one end of the Ethernet cable into the Ralvalin5 and the other into your laptop. Wait a few seconds for the link light to come on, then continue.";

        public ICommand ContinueCommand { get; }
        public ICommand CancelCommand { get; }
    }

    public sealed class WiredProbingViewModel : ScreenViewModel
    {
        /// <summary>
        /// Detail is optional; HasDetail is false for null, empty or whitespace-only text, so the
        /// view can hide the detail line.
        /// </summary>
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

        /// <summary>
        /// Map passes this same count to RetryWiredAsync, so a retry from this screen carries the
        /// attempt number it was built with.
        /// </summary>
        public int AttemptCount { get; }
        public string Message { get; }

        public string Headline => "Reset the Ralvalin5 network";

        public string Body => "Press and hold the reset button on the Ralvalin5 until the STATUS LED blinks twice (~5s). This resets the device hostname and puts eth0 back on DHCP. Then retry.";

        public ICommand RetryCommand { get; }
        public ICommand CancelCommand { get; }
    }

    public sealed class WifiDisabledViewModel : ScreenViewModel
    {
        /// <summary>
        /// In Map, RetryCommand joins the fixed SSID "Ralvalin5" through JoinWifiAsync rather than
        /// re-running detection.
        /// </summary>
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
        /// <summary>
        /// Same shape as WiredProbingViewModel: HasDetail is false for a blank or null Detail.
        /// </summary>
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
        /// <summary>
        /// ErrorMessage and PrefillPassword may be null; HasError is true only for non-blank text.
        /// SubmitCommand receives the password as its command parameter.
        /// </summary>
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

        /// <summary>
        /// Ssid is inserted between typographic quotes; the closing sentence names the don't-know
        /// choice in the same words as ScreenTexts.PasswordEntryDontKnowText.
        /// </summary>
        public string Body => $"“{Ssid}” is broadcasting but secured. Enter its Wi-Fi password to connect. " +
                              "If you don't know it, choose “I don't know the password” and we'll walk you through pressing the Wi-Fi button to open the network instead.";

        public ICommand SubmitCommand { get; }
        public ICommand DontKnowCommand { get; }
        public ICommand CancelCommand { get; }
    }

    /// <summary>
    /// Kept as one constant so WifiJoinViewModel.Body refers to that choice with exactly the
    /// wording the password screen uses.
    /// </summary>
    public static class ScreenTexts
    {
        // The password screen's "I don't know the password" choice.
        public const string PasswordEntryDontKnowText = "I don't know the password";
    }

    public sealed partial class WifiJoinViewModel
    {
        /// <summary>
        /// Two wordings, chosen by ManualFallbackAvailable. With it, the user joins the network
        /// themselves using the password on the device sticker. Without it, they must first hold
        /// the Wi-Fi button and then join the network manually. Ssid is interpolated into both.
        /// </summary>
        public string Body => ManualFallbackAvailable
            ? $"Join the \"{Ssid}\" network yourself - its password is printed on a sticker on the device. " +
              "If it won't appear in your Wi-Fi list on its own, hold the Ralvalin5's Wi-Fi button for at least five seconds, " +
              $"then join it from your computer's Wi-Fi menu. This page stays open - choose \"{ScreenTexts.PasswordEntryDontKnowText}\" below to continue."
            : $"Join the \"{Ssid}\" network. While manual Ralvalin5 Wi-Fi is disabled, this app can't join it " +
              "automatically - hold the Ralvalin5's Wi-Fi button for at least five seconds (see the device's Wi-Fi menu mode), " +
              "then join it yourself from your computer's Wi-Fi menu, or cancel.";
    }

    public sealed partial class ConnectedViewModel
    {
        /// <summary>
        /// IsMock is the coordinator's flag that Map passes into the constructor.
        /// </summary>
        public string ModeLabel => IsMock ? "Mock mode (simulation, not real hardware)" : "Live mode";

        /// <summary>True when either the device's own upstream OR this app's own active step gives the internet.</summary>
        public bool InternetKnown => DeviceHasInternet || ActiveInternet is not null;

        /// <summary>
        /// Follows InternetKnown, so a device without its own uplink still reads "You're connected"
        /// once ActiveInternet is set.
        /// </summary>
        public string Headline => InternetKnown ? "You're connected" : "Ralvalin5 found - needs internet";

        /// <summary>
        /// Chooses on Method first, Wired versus anything else, then on DeviceHasInternet, giving
        /// four texts. It ignores ActiveInternet, so the Body can describe a device with no
        /// internet of its own while the Headline already says connected.
        /// </summary>
        public string Body => Method == ConnectionMethod.Wired
            ? $"Reached at {BaseUrl}. {(DeviceHasInternet ? "This Ralvalin5 has internet through its Ethernet uplink." : "This Ralvalin5 has no internet of its own. Unplug the Ethernet cable only once you've confirmed its Wi-Fi or Area 51 is up - if both are down, plugging back in does reach it, but restarts its boot and re-runs the slow setup sequence.")}"
            : $"Reached at {BaseUrl} over its Wi-Fi hotspot.{(DeviceHasInternet ? " This Ralvalin5 has its own internet, so you shouldn't need to plug in Ethernet at all - the Ethernet port is useful when internet isn't available over Wi-Fi. This app won't use Ethernet at all during setup while you're already connected over Wi-Fi." : " This Ralvalin5 has no internet of its own, which this app exists to enable - it won't change which way you're connected unless you ask it to below. If you've decided to stay on Wi-Fi and still plug in Ethernet, this app will stay on Wi-Fi and merely share your laptop's internet connection over that cable instead.")}";
    }

    public sealed partial class InternetChooseMethodViewModel
    {
        /// <summary>
        /// Fixed text. In Map, the two choices it describes are wired to ChooseIcsAsync and
        /// ChooseWifiJoinFromChooserAsync, and cancel goes to CancelInternet.
        /// </summary>
        public string Body => "This Ralvalin5 has no internet of its own to get software updates, check the time, or similar. " +
                              "Cable it to your laptop's own internet - possible while it's already reachable over its Wi-Fi, " +
                              "so unplugging is safe - or give it your own Wi-Fi network instead, either straight over the cable " +
                              "(this cut Wi-Fi over before - verified 2026-07-05 - tap Cancel instead if you're still on the AP " +
                              "and can't come back) or by joining that network over the cable first, then plugging back in while " +
                              "staying on Wi-Fi for the whole time.";
    }

    public sealed partial class InternetSharingUnavailableViewModel
    {
        /// <summary>
        /// Reason is appended after the first paragraph and PcSummary after the blank line. String
        /// concatenation turns a null value into empty text, so a missing Reason leaves the fixed
        /// sentences intact.
        /// </summary>
        public string Body => "The cable is fine - it's just plugged into a port that can't share its connection. That's usually a third \"USB_BR_1\" port on the official Ralvalin5 Mini Dock specifically: it's wired as its own separate network segment, completely independent of the other two - work it out through experimentation \"pulling cables - as found 2026-07-05\". " + Reason + "\n\nYour laptop is on " + PcSummary + ". Give the Ralvalin5 its own internet instead - look for this laptop's current network below, or type its SSID:";
    }

    /// <summary>Scanning / results of the nearby-network scan. Tapping a network drops into
    /// <see cref="InternetWifiEntryViewModel"/> with that SSID prefilled.</summary>
    public sealed partial class InternetWifiScanViewModel
    {
        /// <summary>
        /// True only once scanning has finished with an empty list, so the empty-list message does
        /// not appear while a scan is still running.
        /// </summary>
        public bool NoNetworks => !Scanning && Networks.Count == 0;
    }

    public sealed partial class WifiNetworkChoiceViewModel
    {
        /// <summary>
        /// The network's Signal is used as a percentage without clamping; for example, 72 gives
        /// SignalPercent 72 and SignalText "72%".
        /// </summary>
        public int SignalPercent => Network.Signal;
        public string SignalText => Network.Signal + "%";
    }

    public sealed partial class InternetActiveViewModel
    {
        /// <summary>
        /// False for null, empty or whitespace-only Summary, letting the view hide the summary
        /// line.
        /// </summary>
        public bool HasSummary => !string.IsNullOrWhiteSpace(Summary);

        /// <summary>
        /// Fixed text; Provided and Summary passed in by Map carry the details that vary.
        /// </summary>
        public string Body => "The Ralvalin5 should be able to reach the internet now over its cable to this laptop.";
    }

    public sealed partial class DisconnectedViewModel
    {
        /// <summary>
        /// Fixed headline; the varying text is the Message that Map passes in from
        /// DisconnectedState.
        /// </summary>
        public string Headline => "Ralvalin5 disconnected";
    }

    public sealed partial class ErrorViewModel
    {
        /// <summary>
        /// Fixed headline; ErrorState's Message, passed in by Map, carries the specific error.
        /// </summary>
        public string Headline => "Something went wrong";
    }
}
