/*
 * Maps the onboarding coordinator's current state onto one screen view model for the single
 * window, and keeps the window title in step with it. The constructor subscribes to StateChanged
 * and then maps the coordinator's current State at once, so the first real screen appears without
 * waiting for an event. Each Map call builds a fresh screen whose commands are closures that call
 * back into the coordinator. A user action therefore reaches the coordinator, which changes state,
 * raises StateChanged and lands back in Map. While the Connected screen is shown, a five-second
 * dispatcher timer asks the coordinator for connection info and rewrites only the title.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorreRel.Core.Connection;
using DorreRel.Core.Models;

namespace DorreRel.App.ViewModels
{
    /// <summary>
    /// Owns the single window. Whatever the coordinator says the current state is,
    /// this swaps in the matching screen ViewModel.
    /// </summary>
    public sealed partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Source of every state and target of every screen command; Map, the timer refresh and
        /// StartAsync all go through it.
        /// </summary>
        private readonly Fl5OnboardingCoordinator _coordinator;
        /// <summary>
        /// Run by the Disconnected screen's quit command; what quitting does is decided by whoever
        /// constructs this view model.
        /// </summary>
        private readonly Action _quit;
        /// <summary>
        /// Created stopped; Map starts it only while ConnectedState is shown and stops it on any
        /// other state.
        /// </summary>
        private readonly DispatcherTimer _connInfoTimer;
        /// <summary>
        /// Set while a refresh is awaiting, so a tick that arrives in the meantime returns at once
        /// instead of starting a second call.
        /// </summary>
        private bool _refreshingConnInfo;

        /// <summary>
        /// The whole title on every screen except Connected, and the prefix of the connected title.
        /// </summary>
        private const string AppName = "Ralvalin 5 Setup";

        [ObservableProperty]
        private ScreenViewModel _currentScreen = new DetectingViewModel();

        [ObservableProperty]
        private string _title = AppName;

        public MainViewModel(Fl5OnboardingCoordinator coordinator, Action quit)
        {
            _coordinator = coordinator;
            _quit = quit;

            // A DispatcherTimer raises Tick on the dispatcher it was created on, so the Title
            // writes from the refresh happen on that thread.
            _connInfoTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            // The handler is an async void lambda; RefreshConnectionInfoAsync catches its own
            // exceptions, so a failed refresh does not escape into the dispatcher.
            _connInfoTimer.Tick += async (_, _) => await RefreshConnectionInfoAsync();

            // Subscribing before reading State means a change raised between the two lines is
            // still mapped; at worst the same state is mapped twice.
            _coordinator.StateChanged += OnStateChanged;
            Map(_coordinator.State);
        }

        /// <summary>
        /// Passed straight from the coordinator; Map also hands it to ConnectedViewModel for its
        /// mode label.
        /// </summary>
        public bool IsMock => _coordinator.IsMock;

        public string ModeBanner => IsMock
            ? "MOCK MODE — simulated device, no hardware required"
            : "LIVE MODE — talking to a real Ralvalin5";

        /// <summary>
        /// The task only covers starting the coordinator; the screens that follow arrive through
        /// StateChanged, not through this task's result.
        /// </summary>
        public System.Threading.Tasks.Task StartAsync() => _coordinator.StartAsync();

        private void OnStateChanged(object? sender, OnboardingState state)
        {
            // StateChanged may fire on a background thread, but CurrentScreen raises
            // PropertyChanged synchronously and WPF data binding needs that on the UI thread.
            // Marshal onto the dispatcher whenever we're off it.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // With no WPF Application, as when nothing has created one, dispatcher is null and Map
            // runs on the calling thread. Invoke is synchronous, so the handler returns only after
            // the screen has been swapped.
            if (dispatcher is not null && !dispatcher.CheckAccess())
                dispatcher.Invoke(() => Map(state));
            else
                Map(state);
        }

        /// <summary>
        /// The title is set before the screen so both reflect the same state by the time the new
        /// screen binds.
        /// </summary>
        private void Map(OnboardingState state)
        {
            // Keep the title meaningful no matter which screen we're on.
            Title = ComposeTitle(state);

            // Every command closes over its own state record s or list item r, i or n, so it acts
            // on the data of the screen that built it; for example RetryWiredAsync receives the
            // AttemptCount the reset screen was showing. A null password or SSID parameter reaches
            // the coordinator as an empty string, and any state type not listed falls back to the
            // detecting screen.
            CurrentScreen = state switch
            {
                DetectingState => new DetectingViewModel(),

                DeviceSelectionState s => new DeviceSelectionViewModel(
                    s.Routes.Select(r => new RouteChoiceViewModel(r.Label, r.Detail,
                        new AsyncRelayCommand(() => _coordinator.SelectRouteAsync(r))))
                        .ToList(),
                    new AsyncRelayCommand(() => _coordinator.DeviceDoesNotAppearAsync()),
                    new RelayCommand(() => _coordinator.ChooseWired())),

                InterfaceSelectionState s => new InterfaceSelectionViewModel(
                    s.Interfaces.Select(i => new RouteChoiceViewModel(i.Label, i.Address,
                        new AsyncRelayCommand(() => _coordinator.ConnectViaInterfaceAsync(i))))
                        .ToList(),
                    new RelayCommand(() => _coordinator.BackToChooser())),

                WiredInstructionsState s => new WiredInstructionsViewModel(s.AfterReset,
                    new AsyncRelayCommand(() => _coordinator.ContinueWiredAsync()),
                    new RelayCommand(() => _coordinator.BackToChooser())),

                WiredProbingState s => new WiredProbingViewModel(s.Status,
                    new RelayCommand(() => _coordinator.BackToChooser()),
                    s.Detail),

                WiredResetInstructionsState s => new WiredResetViewModel(s.AttemptCount, s.Message,
                    new AsyncRelayCommand(() => _coordinator.RetryWiredAsync(s.AttemptCount)),
                    new RelayCommand(() => _coordinator.BackToChooser())),

                WifiDisabledState => new WifiDisabledViewModel(
                    new AsyncRelayCommand(() => _coordinator.JoinWifiAsync("Ralvalin5")),
                    new RelayCommand(() => _coordinator.BackToChooser())),

                TryingSecuredState s => new TryingSecuredViewModel(s.Status,
                    new RelayCommand(() => _coordinator.BackToChooser()),
                    s.Detail),

                PasswordEntryState s => new PasswordEntryViewModel(s.Ssid, s.ErrorMessage, s.PrefillPassword,
                    new AsyncRelayCommand<string>(pw => _coordinator.SubmitPasswordAsync(pw ?? string.Empty)),
                    new AsyncRelayCommand(() => _coordinator.DontKnowPasswordAsync()),
                    new RelayCommand(() => _coordinator.BackToChooser())),

                WifiJoinState s => new WifiJoinViewModel(s.Status, s.Ssid, s.ManualFallbackAvailable, s.ShowPressAndHold,
                    new AsyncRelayCommand(() => _coordinator.JoinWifiAsync(s.Ssid)),
                    new RelayCommand(() => _coordinator.BackToChooser()),
                    s.StatusHint, s.Detail),

                ConnectedState s => new ConnectedViewModel(
                    s.Method,
                    s.BaseUrl,
                    IsMock,
                    s.DeviceHasInternet,
                    s.ActiveInternet,
                    new AsyncRelayCommand(() => _coordinator.DisconnectAsync()),
                    new AsyncRelayCommand(() => _coordinator.GetInternetAsync())),

                InternetCheckingState s => new InternetCheckingViewModel(s.Status, s.Detail,
                    new RelayCommand(() => _coordinator.CancelInternet())),

                InternetChooseMethodState s => new InternetChooseMethodViewModel(s.IcsSourceLabel, s.IcsTargetLabel,
                    new AsyncRelayCommand(() => _coordinator.ChooseIcsAsync()),
                    new AsyncRelayCommand(() => _coordinator.ChooseWifiJoinFromChooserAsync()),
                    new RelayCommand(() => _coordinator.CancelInternet())),

                InternetIcsWorkingState s => new InternetWorkingViewModel(s.Status, s.Detail,
                    new RelayCommand(() => _coordinator.CancelInternet())),
                InternetSharingUnavailableState s => new InternetSharingUnavailableViewModel(s.PcSummary, s.Reason,
                    new AsyncRelayCommand(() => _coordinator.ScanInternetWifiAsync()),
                    new RelayCommand(() => _coordinator.EnterInternetWifiManually()),
                    new RelayCommand(() => _coordinator.CancelInternet())),
                InternetWifiScanState s => new InternetWifiScanViewModel(s.Scanning,
                    s.Networks.Select(n => new WifiNetworkChoiceViewModel(n,
                        new RelayCommand(() => _coordinator.SelectInternetWifiNetwork(n), () => n.Supported))).ToList(),
                    s.Message,
                    new AsyncRelayCommand(() => _coordinator.ScanInternetWifiAsync()),
                    new RelayCommand(() => _coordinator.EnterInternetWifiManually()),
                    new RelayCommand(() => _coordinator.CancelInternet())),
                InternetWifiEntryState s => new InternetWifiEntryViewModel(s.PrefillSsid, s.PrefillPassword,
                    s.ErrorMessage, s.InfoMessage, s.Secured,
                    new AsyncRelayCommand<(string ssid, string password)>(
                        t => _coordinator.SubmitInternetWifiAsync(t.ssid ?? string.Empty, t.password ?? string.Empty)),
                    new AsyncRelayCommand(() => _coordinator.ScanInternetWifiAsync()),
                    new RelayCommand(() => _coordinator.CancelInternet())),
                InternetWifiEnableState s => new InternetWifiEnableViewModel(s.Ssid,
                    new AsyncRelayCommand(() => _coordinator.InternetWifiEnabledAsync()),
                    new RelayCommand(() => _coordinator.CancelInternet())),
                InternetUnplugEthernetState s => new InternetUnplugEthernetViewModel(s.Ssid, s.PcOnNetwork,
                    new AsyncRelayCommand(() => _coordinator.EthernetUnpluggedAsync()),
                    new RelayCommand(() => _coordinator.CancelInternet())),
                InternetWifiFailedState s => new InternetWifiFailedViewModel(s.Ssid, s.Reason,
                    new AsyncRelayCommand(() => _coordinator.RetryInternetWifiAsync()),
                    new RelayCommand(() => _coordinator.CancelInternet())),
                InternetActiveState s => new InternetActiveViewModel(s.Provided, s.Summary,
                    new AsyncRelayCommand(() => _coordinator.StopInternetAsync()),
                    new RelayCommand(() => _coordinator.CancelInternet())),

                DisconnectedState s => new DisconnectedViewModel(s.Message,
                    new AsyncRelayCommand(() => _coordinator.ReconnectAsync()),
                    new RelayCommand(_quit)),

                ErrorState s => new ErrorViewModel(s.Message,
                    new AsyncRelayCommand(() => _coordinator.ReconnectAsync())),

                _ => new DetectingViewModel()
            };

            // Only poll the live connection info while it's actually displayed;
            // other screens don't need it and shouldn't be polling.
            if (state is ConnectedState)
                _connInfoTimer.Start();
            else
                _connInfoTimer.Stop();
        }

        /// <summary>
        /// Runs only from timer ticks, which happen only on the Connected screen. It updates Title
        /// alone, never CurrentScreen, so the Connected body keeps the values it was built with; a
        /// null result leaves the title unchanged.
        /// </summary>
        private async Task RefreshConnectionInfoAsync()
        {
            if (_refreshingConnInfo) return;
            _refreshingConnInfo = true;
            try
            {
                var info = await _coordinator.RefreshConnectionInfoAsync();
                if (info is not null)
                    Title = BuildConnectedTitle(info.Method, info.DeviceNetwork, info.Internet);
            }
            catch { /* never let a background refresh crash the UI */ }
            finally
            {
                // Cleared in finally so that a thrown refresh does not leave the flag set and
                // silently block every later tick.
                _refreshingConnInfo = false;
            }
        }

        /// <summary>
        /// Off the Connected screen this is just AppName. When connected, the first title uses the
        /// state's DeviceHasInternet; later ticks replace it with info.Internet.
        /// </summary>
        private static string ComposeTitle(OnboardingState state) => state is ConnectedState s
            ? BuildConnectedTitle(s.Method, s.DeviceNetwork!, s.DeviceHasInternet)
            : AppName;

        /// <summary>
        /// Example: Wired with no internet gives "Ralvalin 5 Setup  —  via Ethernet  ·  No
        /// internet". Any method other than Wired or WiFi is described by the device's own uplink
        /// rather than by how the laptop reached it.
        /// </summary>
        private static string BuildConnectedTitle(ConnectionMethod method, Fl5DeviceNetwork net, bool internet)
        {
            var via = method switch
            {
                ConnectionMethod.Wired => "via Ethernet",
                ConnectionMethod.WiFi => "via Ralvalin5 AP",
                _ => DescribeDeviceUplink(net),
            };
            var internetState = internet ? "Internet connected" : "No internet";
            return $"{AppName}  —  {via}  ·  {internetState}";
        }

        // What the Ralvalin5 itself is plugged into, not the laptop's own Wi-Fi.
        private static string DescribeDeviceUplink(Fl5DeviceNetwork net)
        {
            // Checked in priority order: a non-blank Wi-Fi SSID wins over the wired flag. The
            // null-conditional reads let a null net fall through to the generic "via the network".
            if (!string.IsNullOrWhiteSpace(net?.WifiSsid))
                return $"via {net.WifiSsid} (Wi-Fi)";
            if (net?.Wired == true)
                return "via Ethernet";
            return "via the network";
        }
    }
}
