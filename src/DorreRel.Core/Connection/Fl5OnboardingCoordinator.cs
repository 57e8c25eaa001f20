using DorreRel.Core.Abstractions;
using DorreRel.Core.Models;

namespace DorreRel.Core.Connection;

/// <summary>
/// The onboarding decision tree, statecharted. Owns the <see cref="OnboardingState"/> and
/// defers every actual network operation to an <see cref="IFl5ConnectionManager"/>.
/// </summary>
public sealed class Fl5OnboardingCoordinator
{
    private readonly IFl5ConnectionManager _manager;
    private readonly IFl5CredentialStore _credentialStore;
    private readonly IFl5Logger _log;
    /// <summary>
    /// Guards only the swap of the cancellation source; the state fields are read and written
    /// without it.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// The method of the last connect, switched to ExistingNetwork once the device has been
    /// followed onto another network.
    /// </summary>
    private ConnectionMethod _method;
    /// <summary>
    /// Non-null only after a retried wired connect. Disconnect restores it, and every new connect
    /// clears it so an earlier route's snapshot is never restored.
    /// </summary>
    private Fl5WiredSnapshot? _wiredSnapshot;
    /// <summary>
    /// Kept from BootstrapApAsync so disconnect can put the AP flags back. It stays null if the
    /// bootstrap returned nothing.
    /// </summary>
    private Fl5ApBootstrap? _wifiApSnapshot;
    /// <summary>
    /// The fallback SSID, also used when JoinWifiAsync is given a blank name.
    /// </summary>
    private string _wifiSsid = "Ralvalin5";
    private CancellationTokenSource? _cts;
    private bool _securedAttempted;   // did we already try JoinFl5ApSecured in this session?
    private bool _pressButtonPhase;   // true = the press-and-hold prompt is showing

    /// <summary>
    /// Four scans, 700 ms apart: at most three delays, so 2.1 s of waiting plus the scan time
    /// itself.
    /// </summary>
    private const int PresenceProbeAttempts = 4;
    private const int PresenceProbeDelayMs = 700;

    /// <summary>
    /// One budget covers the AP scan and device discovery together, since both run at once.
    /// </summary>
    private static readonly TimeSpan DetectionBudget = TimeSpan.FromSeconds(10);
    /// <summary>
    /// 60 s is used both for waiting on the device's own Wi-Fi join and for finding it on that
    /// network afterwards.
    /// </summary>
    private static readonly TimeSpan StaJoinBudget = TimeSpan.FromSeconds(60);

    // Internet provisioning state.
    private InternetProvisionMethod? _activeInternet;
    /// <summary>
    /// Provisioning counts as finished only when a summary is set. A STA join pushed but not yet
    /// verified has a method and a null summary.
    /// </summary>
    private string? _activeInternetSummary;
    /// <summary>
    /// Reused to prefill the entry screen and as the password when this PC joins the same network.
    /// </summary>
    private string? _lastInternetSsid;
    private string? _lastInternetPassword;
    /// <summary>
    /// True once the device was followed onto another network. Stopping internet then leaves
    /// instead of reconnecting over the old route.
    /// </summary>
    private bool _internetLinkMoved;
    /// <summary>
    /// Set only when this PC itself was moved to another network; it triggers RestoreHostWifiAsync
    /// on revert.
    /// </summary>
    private bool _hostWifiChanged;
    /// <summary>
    /// True when the SSID was picked from the scan list, which lets the join be verified at once.
    /// </summary>
    private bool _internetSsidFromScan;
    /// <summary>
    /// Kept so a rescan or a failed scan still shows the previous list.
    /// </summary>
    private IReadOnlyList<AvailableWifiNetwork> _lastInternetScan = Array.Empty<AvailableWifiNetwork>();
    private Fl5DeviceNetwork? _connectedDeviceNetwork;
    /// <summary>
    /// The last definite answer; an Unknown check never overwrites it.
    /// </summary>
    private bool _deviceHasInternet;

    public OnboardingState State { get; private set; } = new DetectingState();

    /// <summary>
    /// The routes found by the last detection, cached so that stepping back out of a route's
    /// screen returns to the chooser instead of re-running detection. Empty until detection runs.
    /// </summary>
    private IReadOnlyList<DiscoveredRoute> _lastRoutes = Array.Empty<DiscoveredRoute>();

    /// <summary>
    /// Raised on whatever thread called SetState, which after ConfigureAwait(false) is often a pool
    /// thread. UI handlers must marshal.
    /// </summary>
    public event EventHandler<OnboardingState>? StateChanged;

    public bool IsMock => _manager.IsMock;

    public Fl5OnboardingCoordinator(IFl5ConnectionManager manager, IFl5CredentialStore credentialStore, IFl5Logger? logger = null)
    {
        _manager = manager ?? throw new ArgumentNullException(nameof(manager));
        _credentialStore = credentialStore ?? throw new ArgumentNullException(nameof(credentialStore));
        _log = logger ?? NullFl5Logger.Instance;
        // Manager progress lines land in the current screen's Detail.
        _manager.ProgressChanged += OnManagerProgress;
    }

    private void OnManagerProgress(object? sender, string detail)
    {
        _log.Log($"  progress: {detail}");
        // Only these states carry Detail; on any other screen the line is logged and dropped. A
        // Wi-Fi join screen showing press-and-hold is left alone so its instruction stays put.
        switch (State)
        {
            case TryingSecuredState ts:
                SetState(ts with { Detail = detail });
                break;
            case WifiJoinState wj when !wj.ShowPressAndHold:
                SetState(wj with { Detail = detail });
                break;
            case WiredProbingState wp:
                SetState(wp with { Detail = detail });
                break;
            case InternetCheckingState ic:
                SetState(ic with { Detail = detail });
                break;
            case InternetIcsWorkingState iw:
                SetState(iw with { Detail = detail });
                break;
        }
    }

    /// <summary>
    /// Goes through the same switch, so it does nothing on a screen without Detail.
    /// </summary>
    private void SetDetail(string detail) => OnManagerProgress(this, detail);

    private void SetState(OnboardingState next)
    {
        _log.Log("STATE -> " + DescribeState(next));
        State = next;
        StateChanged?.Invoke(this, next);
    }

    // Compact, single-line description of a state for the log (avoids dumping whole collections).
    private static string DescribeState(OnboardingState s) => s switch
    {
        WifiJoinState wj => $"WifiJoin(ssid={wj.Ssid}, pressAndHold={wj.ShowPressAndHold}, hint={wj.StatusHint})",
        PasswordEntryState pe => $"PasswordEntry(ssid={pe.Ssid})",
        TryingSecuredState ts => $"TryingSecured({ts.Status}" + (ts.Detail is null ? ")" : " | " + ts.Detail + ")"),
        DeviceSelectionState ds => $"DeviceSelection({ds.Routes.Count} routes: {string.Join("|", ds.Routes.Select(r => r.Kind))})",
        ErrorState es => "Error(" + es.Message + ")",
        InternetCheckingState ic => $"InternetChecking({ic.Status} | {ic.Detail})",
        InternetIcsWorkingState iw => $"InternetWorking({iw.Status} | {iw.Detail})",
        InternetSharingUnavailableState su => $"InternetSharingUnavailable(pc={su.PcSummary}, reason={su.Reason})",
        InternetWifiScanState sc => $"InternetWifiScan(scanning={sc.Scanning}, {sc.Networks.Count} networks)",
        InternetUnplugEthernetState ue => $"InternetUnplugEthernet(ssid={ue.Ssid}, pcOnNetwork={ue.PcOnNetwork})",
        InternetWifiFailedState wf => $"InternetWifiFailed(ssid={wf.Ssid}, {wf.Reason})",
        InternetActiveState ia => $"InternetActive({ia.Provided}, {ia.BaseUrl})",
        _ => s.GetType().Name,
    };

    /// <summary>
    /// Each user action cancels the previous flow. Every flow checks its own token after each await
    /// and returns without touching State, so a superseded flow never overwrites the newer screen.
    /// </summary>
    private CancellationToken FreshToken()
    {
        lock (_gate)
        {
            // Cancel before Dispose, so anyone still holding the old token sees it cancelled.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            return _cts.Token;
        }
    }

    // ====== Entry ======
    public async Task StartAsync()
    {
        // Take the token first so any flow still running stops before the detecting screen is
        // shown.
        var ct = FreshToken();
        SetState(new DetectingState());
        _manager.SetSessionDeviceTarget(null); // a fresh session always starts at the well-known target

        // Only the linked token times out. When the 10 s budget runs out, BuildRoutesAsync
        // swallows the cancellation and returns what it has. An empty result then falls into the
        // Wi-Fi flow, not the error screen.
        using var timeoutCts = new CancellationTokenSource(DetectionBudget);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
        try
        {
            var routes = await BuildRoutesAsync(linked.Token).ConfigureAwait(false);
            _lastRoutes = routes;
            _log.Log($"Detection: {routes.Count} route(s) [{string.Join(", ", routes.Select(r => $"{r.Kind}:{r.Detail}"))}]");
            // Only a user cancellation stops here; a timeout carries on with the partial routes.
            if (ct.IsCancellationRequested) return;

            if (routes.Count == 0)
            {
                // Nothing reachable: fall straight into the Wi-Fi flow, which probes for the
                // saved Ralvalin5 network and otherwise falls back to the guided prompt.
                await JoinWifiAsync(_wifiSsid).ConfigureAwait(false);
            }
            else
            {
                // Any route found goes to the chooser, even a single one, so the user always
                // confirms the target.
                SetState(new DeviceSelectionState(routes));
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // cancelled — caller (BackToChooser) will re-detect
        }
        catch (Exception ex)
        {
            SetState(new ErrorState("Detection failed: " + ex.Message));
        }
    }

    /// <summary>
    /// A reconnect is a full fresh detection.
    /// </summary>
    public Task ReconnectAsync() => StartAsync();

    /// <summary>
    /// Runs DiscoverReachableDevicesAsync + ScanForFl5ApAsync in parallel, then adds one chooser
    /// entry per reachable device, followed by one "Ralvalin5 access point" entry per seen access point.
    /// </summary>
    private async Task<IReadOnlyList<DiscoveredRoute>> BuildRoutesAsync(CancellationToken ct)
    {
        // Devices come first in the list, then access points.
        var routes = new List<DiscoveredRoute>();

        // Both tasks start before either is awaited, so they run concurrently inside the one
        // budget.
        var apTask = _manager.ScanForFl5ApAsync(ct);
        var devTask = _manager.DiscoverReachableDevicesAsync(ct);

        IReadOnlyList<WifiNetwork> aps = Array.Empty<WifiNetwork>();
        // Each task's cancellation is swallowed on its own, so a timed-out AP scan still lets
        // discovered devices through.
        try { aps = await apTask.ConfigureAwait(false); } catch (OperationCanceledException) when (ct.IsCancellationRequested) { }

        IReadOnlyList<Fl5DiscoveredDevice> devices = Array.Empty<Fl5DiscoveredDevice>();
        try { devices = await devTask.ConfigureAwait(false); } catch (OperationCanceledException) when (ct.IsCancellationRequested) { }

        foreach (var device in devices)
        {
            if (ct.IsCancellationRequested) break;
            // A device with no reachable interface offers nothing to connect to.
            if (device.Interfaces.Count == 0) continue;

            string detail;
            // One interface shows its label and address. Two labelled A and B show "Found on 2
            // interfaces (A, B)".
            if (device.Interfaces.Count == 1)
            {
                var only = device.Interfaces[0];
                detail = only.Label + " (" + only.Address + ")";
            }
            else
            {
                detail = $"Found on {device.Interfaces.Count} interfaces (" +
                         string.Join(", ", device.Interfaces.Select(i => i.Label)) + ")";
            }

            // Kind = Direct if the only interface is a direct Ethernet link.
            var first = device.Interfaces.Count == 1 ? device.Interfaces[0] : null;
            // Direct only when the single interface is a direct Ethernet link; a multi-interface
            // device is always Network.
            bool isDirect = first?.Kind == Fl5InterfaceKind.DirectEthernet;

            // For a one-interface device the route behaves like that interface. Multi-interface
            // devices carry no ssid or base URL of their own and count as networked.
            routes.Add(new DiscoveredRoute(
                isDirect ? RouteKind.Direct : RouteKind.Network,
                Label: "Ralvalin5",
                Detail: detail,
                Networked: first is null || first.Networked,
                Ssid: first?.Ssid,
                Bssid: null,
                DeviceBaseUrl: first?.BaseUrl,
                Interfaces: device.Interfaces));
        }

        // The BSSID suffix is added only when more than one AP is seen, to tell them apart.
        bool multipleAps = aps.Count > 1;
        foreach (var rawAp in aps)
        {
            string apLabel = multipleAps && !string.IsNullOrWhiteSpace(rawAp.Bssid)
                ? "Ralvalin5 access point (" + ShortBssid(rawAp.Bssid!) + ")"
                : "Ralvalin5 access point";
            routes.Add(new DiscoveredRoute(
                RouteKind.SoftAp,
                Label: apLabel,
                Detail: "The device's own Wi-Fi access point",
                Networked: false,
                Ssid: rawAp.Ssid,
                Bssid: rawAp.Bssid,
                DeviceBaseUrl: null,
                Interfaces: null));
        }

        return routes;
    }

    private static string ShortBssid(string bssid)
    {
        var parts = bssid.Split(':');
        // Keeps the last two colon-separated groups after an ellipsis, so a six-group BSSID shows
        // only its fifth and sixth groups. A string with no colon comes back unchanged.
        return parts.Length >= 2 ? "…" + parts[^2] + ":" + parts[^1] : bssid;
    }

    /// <summary>
    /// Entry into the onboarding flow from a chooser tap. A route with more than one
    /// reachable interface is narrowed to one interface through
    /// <see cref="InterfaceSelectionState"/>; every other route reuses the existing per-kind flow.
    /// </summary>
    public async Task SelectRouteAsync(DiscoveredRoute route)
    {
        // A null route is ignored and the current screen stays.
        if (route is null) return;
        _log.Log($"SelectRoute -> {route.Kind}:{route.Label}");

        if (route.Kind == RouteKind.SoftAp)
        {
            // An access-point route goes to the Wi-Fi flow with its own SSID, or the default when
            // it has none.
            await JoinWifiAsync(route.Ssid ?? _wifiSsid).ConfigureAwait(false);
            return;
        }

        // A route without interface data is treated as having none.
        var interfaces = route.Interfaces ?? Array.Empty<Fl5DeviceInterface>();

        // More than one interface: the user picks one before anything connects.
        if (interfaces.Count > 1)
        {
            SetState(new InterfaceSelectionState(route, interfaces));
            return;
        }

        // One interface: connect straight through it.
        if (interfaces.Count == 1)
        {
            await ConnectViaInterfaceAsync(interfaces[0]).ConfigureAwait(false);
            return;
        }

        // No per-interface data: build one from the route itself.
        await ConnectViaInterfaceAsync(new Fl5DeviceInterface(
            route.Kind == RouteKind.Direct ? Fl5InterfaceKind.DirectEthernet : Fl5InterfaceKind.NetworkedEthernet,
            route.DeviceBaseUrl ?? string.Empty,
            string.Empty,
            route.Ssid,
            route.Label,
            route.Networked)).ConfigureAwait(false);
    }

    /// <summary>
    /// Connects over one concrete interface. The manager is told exactly which device address to
    /// use for the rest of the session, so every subsequent API call targets that interface.
    /// </summary>
    public async Task ConnectViaInterfaceAsync(Fl5DeviceInterface iface)
    {
        if (iface is null) return;
        _log.Log($"SelectInterface -> {iface.Kind}:{iface.Address}");
        // Cancels any detection or earlier flow before the target changes.
        var ct = FreshToken();
        try
        {
            // The target is set before any request, so every later call in the session goes to
            // this interface.
            _manager.SetSessionDeviceTarget(iface.BaseUrl);
            // A new interface starts with no wired snapshot, so disconnect never restores another
            // route's configuration.
            _wiredSnapshot = null;

            if (iface.Kind == Fl5InterfaceKind.DirectEthernet)
            {
                // Initial connect is passive — just hit the API. The wired configuration is
                // only snapshotted on a retry (see ConnectWiredDirectAsync).
                SetState(new WiredProbingState("Connecting over Ethernet…"));
                // The first connect over a direct link changes nothing on the device; a snapshot
                // is taken only on the reset-and-retry path.
                await EnterConnectedAsync(ConnectionMethod.Wired, ct).ConfigureAwait(false);
            }
            else
            {
                await ConnectExistingNetworkAsync(ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            SetState(new ErrorState("Connection failed: " + ex.Message));
        }
    }

    /// <summary>
    /// The device isn't answering — fall back to joining its own Wi-Fi network.
    /// </summary>
    public Task DeviceDoesNotAppearAsync() => JoinWifiAsync(_wifiSsid);

    // ====== Branch: cable ======
    public void ChooseWired() => SetState(new WiredInstructionsState());

    /// <summary>
    /// Coming back out of a route's screen (Ethernet cable / Wi-Fi): return to the chooser if
    /// this session's detection still has results, otherwise fall back to detecting.
    /// </summary>
    public void BackToChooser()
    {
        // Used only to cancel; the new token is discarded.
        FreshToken(); // cancel any in-flight probe/scan
        // Cached routes skip re-detection. StartAsync is not awaited and handles its own errors.
        if (_lastRoutes.Count > 0)
            SetState(new DeviceSelectionState(_lastRoutes));
        else
            _ = StartAsync();
    }

    /// <summary>"I've plugged it in — Continue."  Probe for the device over Ethernet.</summary>
    public Task ContinueWiredAsync() => ProbeWiredThenAdvanceAsync(attemptCount: 0);

    /// <summary>"Device doesn't appear — Done → retry."</summary>
    public Task RetryWiredAsync(int attemptCount) => ProbeWiredThenAdvanceAsync(attemptCount);

    private async Task ProbeWiredThenAdvanceAsync(int attemptCount)
    {
        var ct = FreshToken();
        // Attempt 0 is the first Continue; anything higher comes from the reset screen's retry.
        SetState(new WiredProbingState(attemptCount == 0 ? "Looking for Ralvalin5 over Ethernet…" : "Retrying Ethernet connection…"));
        try
        {
            var reachable = await _manager.ProbeWiredAsync(ct).ConfigureAwait(false);
            if (reachable)
            {
                await ConnectWiredDirectAsync(attemptCount, ct).ConfigureAwait(false);
            }
            else
            {
                // The next attempt number is one more than this one, so the first failure shows
                // attempt 1 with no message. Only later failures add the "still can't reach" line.
                SetState(new WiredResetInstructionsState(
                    attemptCount + 1,
                    attemptCount == 0 ? null : "Still can't reach the Ralvalin5. Re-check the cable and repeat the reset."));
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            SetState(new ErrorState("Wired connection failed: " + ex.Message));
        }
    }

    /// <summary>
    /// The device is answering over its Ethernet cable. Connect directly; the device's wired
    /// configuration is recorded only on a retry.
    /// </summary>
    private async Task ConnectWiredDirectAsync(int attemptCount, CancellationToken ct)
    {
        SetState(new WiredProbingState("Connected. Reading device configuration…"));
        // Snapshot only on a retry. Taking it also switches the wired setting it reads, so the
        // first, passive connect leaves the device untouched.
        _wiredSnapshot = attemptCount > 0
            ? await _manager.SnapshotWiredConfigAsync(ct).ConfigureAwait(false)
            : null;
        await EnterConnectedAsync(ConnectionMethod.Wired, ct).ConfigureAwait(false);
    }

    private async Task ConnectExistingNetworkAsync(CancellationToken ct)
    {
        _wiredSnapshot = null;
        await EnterConnectedAsync(ConnectionMethod.ExistingNetwork, ct).ConfigureAwait(false);
    }

    private async Task EnterConnectedAsync(ConnectionMethod method, CancellationToken ct)
    {
        // Clears the provisioning record without reverting anything; callers that need a revert do
        // it before coming here.
        _method = method;
        _activeInternet = null;
        _activeInternetSummary = null;
        _internetLinkMoved = false;
        // Goes to the current screen's Detail if it has one, such as the wired probing screen.
        SetDetail("Connected. Opening the Ralvalin5 page…");

        // The device's own network is fetched too (not on its own Wi-Fi) so the
        // Connection screen can show it without a second round trip.
        _connectedDeviceNetwork = method == ConnectionMethod.WiFi
            ? null
            : await SafeGetDeviceNetworkAsync(ct).ConfigureAwait(false);
        // Read after the method is set, so ExistingNetwork resolves to the session target.
        var baseUrl = _manager.GetDeviceBaseUrl(method);

        bool online = false;
        try
        {
            using var probe = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // A 4 s cap. A failure or timeout leaves the device counted as offline rather than
            // blocking the connected screen.
            probe.CancelAfter(TimeSpan.FromSeconds(4));
            online = await _manager.DeviceHasInternetAsync(probe.Token).ConfigureAwait(false);
        }
        catch { }
        // The catch above also swallows cancellation, so it is checked here before any state is
        // set.
        if (ct.IsCancellationRequested) return;
        _deviceHasInternet = online;
        // A fresh connect never has active provisioning, so ActiveInternet is null.
        SetState(new ConnectedState(method, baseUrl, online, null, _connectedDeviceNetwork));
    }

    private async Task<Fl5DeviceNetwork?> SafeGetDeviceNetworkAsync(CancellationToken ct)
    {
        try
        {
            using var probe = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // A 3 s cap. Every failure, cancellation included, becomes null, so callers must check
            // their own token afterwards.
            probe.CancelAfter(TimeSpan.FromSeconds(3));
            return await _manager.GetDeviceNetworkAsync(probe.Token).ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    // ====== Branch: Wi-Fi fresh-device bring-up ======

    /// <summary>
    /// First Wi-Fi attempt: probe for the saved Ralvalin5 network first and
    /// otherwise switch to the guided scan phase, which re-issues the scan every 2 s.
    /// </summary>
    public async Task JoinWifiAsync(string ssid)
    {
        // A blank SSID falls back to the default name.
        _wifiSsid = string.IsNullOrWhiteSpace(ssid) ? "Ralvalin5" : ssid;
        // Each Wi-Fi attempt may try the saved password once more and starts outside the
        // press-and-hold phase.
        _securedAttempted = false;
        _pressButtonPhase = false;
        _log.Log("JoinWifiAsync(ssid=" + _wifiSsid + ")");
        var ct = FreshToken();
        try
        {
            // With Wi-Fi off, no scan or join is attempted.
            if (!await _manager.IsWifiEnabledAsync(ct).ConfigureAwait(false))
            {
                SetState(new WifiDisabledState());
                return;
            }

            // 1) Probe for OUR saved network first — the press-and-hold prompt is only
            //    needed when that network is absent.
            var saved = _credentialStore.Load();
            _log.Log(saved is null
                ? "  saved creds: none"
                : $"  saved creds: ssid={saved.Ssid}, bssid={saved.Bssid}, hasPassword={!string.IsNullOrEmpty(saved.Password)}");
            // A saved record with an empty password is skipped here; the scan phase treats it the
            // same way.
            if (saved is { } known && !string.IsNullOrEmpty(known.Password))
            {
                SetState(new TryingSecuredState("Looking for " + known.Ssid + "…"));
                // Poll rather than trusting a single scan: a just-appeared AP can be
                // invisible to one probe.
                bool present = false;
                // Stops early on the first sighting; at most four scans.
                for (int probe = 1; probe <= PresenceProbeAttempts && !present && !ct.IsCancellationRequested; probe++)
                {
                    SetDetail(probe == 1
                        ? "Scanning for Wi-Fi networks…"
                        : $"Not seen yet — scanning again ({probe} of {PresenceProbeAttempts})…");
                    present = await _manager.IsApPresentAsync(known.Ssid, known.Bssid, ct).ConfigureAwait(false);
                    _log.Log($"  IsApPresent probe {probe}/{PresenceProbeAttempts} -> {present}");
                    if (!present && probe < PresenceProbeAttempts)
                    {
                        // Cancelled during the wait: return without changing the screen.
                        try { await Task.Delay(PresenceProbeDelayMs, ct).ConfigureAwait(false); }
                        catch (OperationCanceledException) { return; }
                    }
                }
                if (ct.IsCancellationRequested) return;

                if (present)
                {
                    // Retry the join once more if the first attempt fails.
                    bool ok = false;
                    // Two joins back to back, with no pause between them.
                    for (int attempt = 1; attempt <= 2 && !ct.IsCancellationRequested; attempt++)
                    {
                        SetState(new TryingSecuredState(
                            $"Attempting to connect to {known.Ssid}… (try {attempt} of 2)"));
                        ok = await _manager.JoinFl5ApSecuredAsync(known.Ssid, known.Password, known.Bssid, ct).ConfigureAwait(false);
                        _log.Log($"  JoinFl5ApSecured try {attempt}/2 -> {ok}");
                        if (ok) break;
                    }
                    if (ct.IsCancellationRequested) return;

                    if (ok)
                    {
                        await OnSecuredConnectedAsync(known.Ssid, known.Password, known.Bssid, ct).ConfigureAwait(false);
                        return;
                    }
                    // Marked attempted, so a later scan phase does not try the same saved password
                    // again.
                    _securedAttempted = true;
                    // The saved password is prefilled so the user can correct it rather than
                    // retype it.
                    SetState(new PasswordEntryState(known.Ssid, "Couldn't connect with the saved password.", PrefillPassword: known.Password));
                    return;
                }

                // The saved-password flag is still false here, so the scan phase may try it once
                // against a secured AP it sees.
                _log.Log("  saved AP not present after retries — falling through to scan phase");
            }

            // 2) No saved network available — go straight into the guided prompt.
            await ScanPhaseAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            SetState(new ErrorState("Wi-Fi connection failed: " + ex.Message));
        }
    }

    /// <summary>
    /// The hold-Wi-Fi-button screen. Polls for Ralvalin5 access points every 2 s:
    ///
    ///   • An OPEN Ralvalin5 AP  → join/bootstrap immediately (no hold needed).
    ///   • A SECURED Ralvalin5 AP → try the saved password once (or ask for one); once the
    ///     press-and-hold prompt is showing, ask the user to open it with the Wi-Fi button.
    ///   • No AP → the press-and-hold prompt appears after a 5 s grace period.
    /// </summary>
    private async Task ScanPhaseAsync(CancellationToken ct)
    {
        // The scan-phase screen has a Detail line for progress.
        SetState(new TryingSecuredState("Searching for the Ralvalin5 Wi-Fi…"));
        // Five seconds of plain searching before the press-and-hold prompt.
        var pressButtonAt = DateTime.UtcNow + TimeSpan.FromSeconds(5);
        while (!ct.IsCancellationRequested)
        {
            var networks = await _manager.ScanForFl5ApAsync(ct).ConfigureAwait(false);
            // Only the first open and the first secured result count, and an open AP always wins.
            var open = networks.FirstOrDefault(n => !n.Secured);
            var secured = networks.FirstOrDefault(n => n.Secured);
            _log.Log($"  ScanPhase: {networks.Count} FL5 AP(s) " +
                     $"[{string.Join(", ", networks.Select(n => n.Ssid + "/" + (n.Secured ? "secured" : "open")))}]");

            if (open is not null)
            {
                await JoinOpenAndBootstrapAsync(open.Ssid, ct).ConfigureAwait(false);
                return;
            }

            if (secured is not null)
            {
                // At most one automatic secured join per Wi-Fi attempt; without a saved password
                // the user goes straight to the password screen.
                if (!_pressButtonPhase && !_securedAttempted)
                {
                    _securedAttempted = true;
                    var saved = _credentialStore.Load();
                    if (saved is { Password: { Length: > 0 } pw })
                    {
                        SetState(new TryingSecuredState("Connecting to " + secured.Ssid + "…"));
                        // The BSSID just scanned is preferred over the saved one.
                        var joined = await _manager.JoinFl5ApSecuredAsync(secured.Ssid, pw, secured.Bssid ?? saved.Bssid, ct).ConfigureAwait(false);
                        if (ct.IsCancellationRequested) return;
                        if (joined)
                        {
                            await OnSecuredConnectedAsync(secured.Ssid, pw, secured.Bssid ?? saved.Bssid, ct).ConfigureAwait(false);
                            return;
                        }
                        SetState(new PasswordEntryState(secured.Ssid, "Saved password didn't work.", PrefillPassword: pw));
                        return;
                    }
                    SetState(new PasswordEntryState(secured.Ssid));
                    return;
                }
                // In the press-and-hold phase a secured AP only changes the hint; polling goes on
                // until an open AP appears.
                if (_pressButtonPhase)
                {
                    SetState(new WifiJoinState(
                        "Searching for the Ralvalin5 Wi-Fi…", secured.Ssid,
                        ShowPressAndHold: true, HoldActive: true,
                        StatusHint: "Ralvalin5 is visible but secured. Press and hold the Wi-Fi button to open it."));
                }
            }
            else if (_pressButtonPhase || DateTime.UtcNow >= pressButtonAt)
            {
                // Reached only while no secured AP is seen. Once set, the phase stays on for the
                // rest of this loop. A secured AP already tried keeps the current screen instead.
                _pressButtonPhase = true;
                SetState(new WifiJoinState(
                    "Searching for the " + _wifiSsid + " Wi-Fi…", _wifiSsid,
                    ShowPressAndHold: true, HoldActive: true));
            }

            // A 2 s poll; cancellation ends the loop quietly.
            try { await Task.Delay(2000, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task JoinOpenAndBootstrapAsync(string ssid, CancellationToken ct)
    {
        // Press-and-hold is off while joining, so progress lines show in Detail.
        SetState(new WifiJoinState("Connecting to " + ssid + "…", ssid, ShowPressAndHold: false, HoldActive: false));

        // Join the open AP, then let BootstrapApAsync configure it. When it returns a new
        // SSID + password the AP restarts secured, so we wait and rejoin it.
        if (!await _manager.JoinFl5ApAsync(ssid, ct).ConfigureAwait(false))
        {
            // A failed join puts the press-and-hold prompt back, since the AP may have closed
            // again.
            SetState(new WifiJoinState(
                "Couldn't join " + ssid + ". Make sure the Wi-Fi button was pressed, then retry.",
                ssid, ShowPressAndHold: true, HoldActive: true));
            return;
        }

        SetState(new TryingSecuredState("Enabling the Ralvalin5 Wi-Fi…"));
        var result = await _manager.BootstrapApAsync(ct).ConfigureAwait(false);
        // Kept even when nothing new was configured, so disconnect can still restore the AP flags.
        _wifiApSnapshot = result;
        var securedSsid = result?.ConfiguredSsid;
        var securedPassword = result?.ConfiguredPassword;
        // Both a new SSID and a new password are needed; otherwise the device stays on the open
        // AP.
        if (securedSsid is { Length: > 0 } && securedPassword is { Length: > 0 })
        {
            // Wait for the device to finish its radio restart before rejoining. No explicit
            // BSSID: the radio just restarted under the new SSID.
            SetState(new TryingSecuredState("Waiting for " + securedSsid + " to restart…"));
            // 4 s for the radio restart, then up to five joins with no pause between them.
            try { await Task.Delay(4000, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            bool ok = false;
            for (int attempt = 1; attempt <= 5 && !ct.IsCancellationRequested; attempt++)
            {
                SetState(new TryingSecuredState($"Connecting to {securedSsid}… (try {attempt} of 5)"));
                ok = await _manager.JoinFl5ApSecuredAsync(securedSsid, securedPassword, null, ct).ConfigureAwait(false);
                if (ok) break;
            }
            if (ct.IsCancellationRequested) return;
            if (!ok)
            {
                // HoldActive is false: the AP exists under its new name, so the prompt is shown
                // without asking for a new hold.
                SetState(new WifiJoinState(
                    "Couldn't reconnect to " + securedSsid + ". Retry to try again.",
                    securedSsid, ShowPressAndHold: true, HoldActive: false));
                return;
            }
            await OnSecuredConnectedAsync(securedSsid, securedPassword, null, ct).ConfigureAwait(false);
            return;
        }

        // Nothing new was configured, so the flow carries on on this Wi-Fi.
        _wiredSnapshot = null;
        // The device stays on the open AP, so the session continues on Wi-Fi with nothing new
        // saved.
        await EnterConnectedAsync(ConnectionMethod.WiFi, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The user typed a password for the secured Ralvalin5 AP shown on the password screen.
    /// </summary>
    public async Task SubmitPasswordAsync(string password)
    {
        // Valid only from the password screen, and the SSID comes from that screen, not from the
        // caller.
        if (State is not PasswordEntryState pws) return;
        var ssid = pws.Ssid;

        // Join with the BSSID from the saved record, if any.
        var ct = FreshToken();
        try
        {
            SetState(new TryingSecuredState("Connecting to " + ssid + "…"));

            var saved = _credentialStore.Load();
            // The BSSID comes from the saved record, which may belong to another network; it is
            // null when nothing is saved.
            var joined = await _manager.JoinFl5ApSecuredAsync(ssid, password, saved?.Bssid, ct).ConfigureAwait(false);
            if (ct.IsCancellationRequested) return;

            if (joined)
            {
                await OnSecuredConnectedAsync(ssid, password, saved?.Bssid, ct).ConfigureAwait(false);
            }
            else
            {
                // The typed password is prefilled back for correction.
                SetState(new PasswordEntryState(ssid, "Connection failed. Check the password.", PrefillPassword: password));
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            SetState(new ErrorState("Wi-Fi connection failed: " + ex.Message));
        }
    }

    public Task DontKnowPasswordAsync()
    {
        // Enters the press-and-hold phase directly, which also skips any automatic saved-password
        // join.
        _pressButtonPhase = true;
        var ct = FreshToken();
        return ScanPhaseAsync(ct);
    }

    /// <summary>
    /// Continuation once we have a verified connection to a secured Ralvalin5 AP. Persists the
    /// SSID, password and BSSID so the next flow can find the exact network we just joined,
    /// then enters <see cref="ConnectedState"/> on this Wi-Fi.
    /// </summary>
    private async Task OnSecuredConnectedAsync(string ssid, string? password, string? bssid, CancellationToken ct)
    {
        // Prefer the live BSSID from the manager, falling back to the one we were given.
        var workingBssid = await _manager.GetConnectedBssidAsync(ct).ConfigureAwait(false) ?? bssid;
        // Saved before the connected screen's checks, so the credentials persist even if those
        // checks are cancelled. The live BSSID wins over the one passed in.
        _credentialStore.Save(ssid, password, workingBssid);
        _wiredSnapshot = null;
        await EnterConnectedAsync(ConnectionMethod.WiFi, ct).ConfigureAwait(false);
    }

    // ====== Internet step (shared by Wi-Fi and Wired branches) ======

    /// <summary>
    /// Checks whether the device can reach the internet. If it can't, checks whether this PC
    /// is online and whether its connection can be shared with the device.
    /// </summary>
    public async Task GetInternetAsync()
    {
        // Only from the connected screen; its method and URL carry through every internet screen.
        if (State is not ConnectedState cs) return;
        var method = cs.Method;
        var baseUrl = cs.BaseUrl;

        // Already provisioned this session — just jump back to the guidance screen.
        if (_activeInternet is { } active && _activeInternetSummary is not null)
        {
            // Only finished provisioning (a summary set) skips the check. A pending STA join is
            // re-checked.
            SetState(new InternetActiveState(method, baseUrl, active, _activeInternetSummary));
            return;
        }

        var ct = FreshToken();
        try
        {
            SetState(new InternetCheckingState(method, baseUrl,
                "Checking whether the Ralvalin5 can reach the internet…",
                "Asking the Ralvalin5 to contact its update server…"));
            // Never hangs: after 45 s it returns Unknown.
            var status = await CheckDeviceInternetBoundedAsync(ct).ConfigureAwait(false);
            if (ct.IsCancellationRequested) return;

            // A STA join pushed earlier and now online is completed here with its summary.
            if (status == DeviceInternetStatus.Online && _activeInternet == InternetProvisionMethod.StaJoin)
            {
                SetActiveInternet(InternetProvisionMethod.StaJoin,
                    "The Ralvalin5 joined “" + _lastInternetSsid + "” and can reach the internet.");
                SetState(new InternetActiveState(method, baseUrl, InternetProvisionMethod.StaJoin, _activeInternetSummary));
                return;
            }

            if (status == DeviceInternetStatus.Online)
            {
                // Not recorded as active provisioning, so stopping later has nothing to revert.
                SetState(new InternetActiveState(method, baseUrl,
                    InternetProvisionMethod.AlreadyOnline,
                    "The Ralvalin5 can already reach the internet. Nothing needs to be set up — " +
                    "you can check for firmware updates now."));
                return;
            }

            SetState(new InternetCheckingState(method, baseUrl,
                "The Ralvalin5 isn't online. Checking this PC's internet connections…"));
            var hostInternet = await _manager.GetHostInternetConnectionsAsync(ct).ConfigureAwait(false);
            if (ct.IsCancellationRequested) return;

            // No host connections gives a null summary and the fixed reason below.
            var pcSummary = hostInternet.Count == 0
                ? null
                : string.Join(", ", hostInternet.Select(p => p.Label));
            string? sharingReason;
            if (pcSummary is null)
            {
                sharingReason = "This PC isn't connected to the internet, so there's nothing to share.";
            }
            else
            {
                SetState(new InternetCheckingState(method, baseUrl,
                    "Checking whether this PC's internet can be shared with the Ralvalin5…",
                    "This PC is online via " + pcSummary + "."));
                var capability = await _manager.CheckInternetProvisioningAsync(method, ct).ConfigureAwait(false);
                if (ct.IsCancellationRequested) return;
                if (capability.IcsAvailable)
                {
                    // The ICS source label falls back to the host summary when the manager gives
                    // none.
                    SetState(new InternetChooseMethodState(method, baseUrl,
                        capability.IcsSourceLabel ?? pcSummary, capability.IcsTargetLabel));
                    return;
                }
                // The blocked reason may be null; the unavailable screen gets it as is.
                sharingReason = capability.IcsBlockedReason;
            }

            SetState(new InternetSharingUnavailableState(method, baseUrl, pcSummary, sharingReason));
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Any unexpected failure still gives the user a way forward.
            _log.Log("GetInternet preflight failed: " + ex.Message);
            // Active provisioning is shown only when its summary is set, matching the skip rule
            // above.
            SetState(new ConnectedState(method, baseUrl, _deviceHasInternet,
                _activeInternetSummary is null ? null : _activeInternet, _connectedDeviceNetwork));
        }
    }

    /// <summary>
    /// The whole connectivity check bounded in time, so it can fail (and be retried) instead
    /// of hanging on "Checking…" forever. A hung check degrades to "Unknown".
    /// </summary>
    private async Task<DeviceInternetStatus> CheckDeviceInternetBoundedAsync(CancellationToken ct)
    {
        using var probe = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A 45 s cap on the whole check, device round trips included.
        probe.CancelAfter(TimeSpan.FromSeconds(45));
        try
        {
            var status = await _manager.CheckDeviceInternetAsync(probe.Token).ConfigureAwait(false);
            _log.Log("  device internet check: " + status);
            // Unknown leaves the last definite answer in place.
            if (status != DeviceInternetStatus.Unknown) _deviceHasInternet = status == DeviceInternetStatus.Online;
            return status;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the local cap maps to Unknown; a caller's cancellation propagates.
            _log.Log("  device internet check: timed out");
            return DeviceInternetStatus.Unknown;
        }
    }

    /// <summary>PC internet sharing applies — turn it on.</summary>
    public async Task ChooseIcsAsync()
    {
        if (State is not InternetChooseMethodState cs) return;
        var ct = FreshToken();
        try
        {
            // The detail line needs a target label; without one it is left out.
            SetState(new InternetIcsWorkingState(cs.Method, cs.BaseUrl, "Turning on internet sharing…",
                cs.IcsTargetLabel is null ? null : $"Sharing {cs.IcsSourceLabel} to {cs.IcsTargetLabel} (Ralvalin5)."));
            // A false return and an exception both land on the same unavailable screen.
            var ok = await _manager.StartIcsAsync(ct).ConfigureAwait(false);
            if (ct.IsCancellationRequested) return;
            if (ok)
            {
                SetActiveInternet(InternetProvisionMethod.Ics,
                    cs.IcsTargetLabel is null
                        ? "Sharing " + cs.IcsSourceLabel + " with the Ralvalin5 over the wired connection."
                        : $"Sharing {cs.IcsSourceLabel} with the Ralvalin5 over {cs.IcsTargetLabel}.");
                SetState(new InternetActiveState(cs.Method, cs.BaseUrl, InternetProvisionMethod.Ics, _activeInternetSummary));
                return;
            }
            SetState(new InternetSharingUnavailableState(cs.Method, cs.BaseUrl,
                cs.IcsSourceLabel, "Internet sharing couldn't be turned on."));
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            SetState(new InternetSharingUnavailableState(cs.Method, cs.BaseUrl,
                cs.IcsSourceLabel, "Internet sharing couldn't be turned on."));
        }
    }

    /// <summary>No internet sharing — start the guided Wi-Fi credential flow.</summary>
    public Task ChooseWifiJoinFromChooserAsync()
    {
        if (State is not InternetChooseMethodState cs) return Task.CompletedTask;
        return ScanInternetWifiAsync(cs.Method, cs.BaseUrl);
    }

    /// <summary>Scan for nearby Wi-Fi networks from whatever internet screen is showing.</summary>
    public Task ScanInternetWifiAsync()
    {
        // Any internet screen can rescan; its method and URL carry over.
        if (State is not InternetStateBase cs) return Task.CompletedTask;
        return ScanInternetWifiAsync(cs.Method, cs.BaseUrl);
    }

    private async Task ScanInternetWifiAsync(ConnectionMethod method, string baseUrl)
    {
        var ct = FreshToken();
        // The previous results stay visible while the new scan runs.
        SetState(new InternetWifiScanState(method, baseUrl, Scanning: true, _lastInternetScan, null));
        try
        {
            var networks = await _manager.ScanAvailableWifiNetworksAsync(ct).ConfigureAwait(false);
            if (ct.IsCancellationRequested) return;
            // Only a successful scan replaces the cache; a failed one keeps the old list.
            _lastInternetScan = networks;
            _log.Log($"  internet Wi-Fi scan: {networks.Count} networks ({string.Join("|", networks.Select(n => n.Ssid))})");
            SetState(new InternetWifiScanState(method, baseUrl, Scanning: false, networks,
                networks.Count == 0 ? "No Wi-Fi networks found. Turn on the network (or phone hotspot) you want to use, then scan again." : null));
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            SetState(new InternetWifiScanState(method, baseUrl, Scanning: false, _lastInternetScan,
                "Couldn't scan for Wi-Fi networks: " + ex.Message));
        }
    }

    public void SelectInternetWifiNetwork(AvailableWifiNetwork network)
    {
        if (State is not InternetWifiScanState cs) return;
        // Unsupported networks are ignored and the scan screen stays.
        if (!network.Supported) return;
        _internetSsidFromScan = true;
        // Reconnecting to the network we already recorded this session? Reuse its password too.
        var prefillPassword = string.Equals(network.Ssid, _lastInternetSsid, StringComparison.Ordinal)
            ? _lastInternetPassword
            : null;
        // The device's own scan is checked separately; a network only this PC saw gets a range
        // warning.
        string? note = network.SeenByFl5
            ? null
            : "The Ralvalin5 didn't see this network in its own scan, so it may be out of range.";
        SetState(new InternetWifiEntryState(cs.Method, cs.BaseUrl, network.Ssid, prefillPassword, null, note, network.Secured));
    }

    public void EnterInternetWifiManually()
    {
        if (State is not InternetStateBase cs) return;
        _internetSsidFromScan = false;
        // Manual entry is treated as secured, so the length check below applies.
        SetState(new InternetWifiEntryState(cs.Method, cs.BaseUrl, _lastInternetSsid, _lastInternetPassword, null, null, true));
    }

    /// <summary>
    /// Sends the chosen Wi-Fi network to the Ralvalin5 once the device is trusted, then
    /// verifies the join (networks from the scan) or asks the user to enable it.
    /// </summary>
    public async Task SubmitInternetWifiAsync(string ssid, string password)
    {
        if (State is not InternetWifiEntryState entry) return;
        // Trimmed, and null becomes empty, so the blank check below catches both.
        ssid = ssid?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(ssid))
        {
            SetState(entry with { ErrorMessage = "Enter the Wi-Fi network name.", PrefillSsid = ssid, PrefillPassword = password });
            return;
        }
        // Applies to secured networks only: an empty password passes, 1 to 7 characters are
        // rejected, and 8 or more pass.
        if (entry.Secured && password.Length is > 0 and < 8)
        {
            SetState(entry with { ErrorMessage = "Wi-Fi passwords are at least 8 characters.", PrefillSsid = ssid, PrefillPassword = password });
            return;
        }
        var nameProblem = WifiNameValidator.Validate(ssid);
        if (nameProblem is not null)
        {
            SetState(entry with { ErrorMessage = nameProblem, PrefillSsid = ssid, PrefillPassword = password });
            return;
        }
        // Counts as scanned if picked from the list or if the typed name exactly matches a cached
        // result; the comparison is case-sensitive.
        bool fromScan = _internetSsidFromScan
                        || _lastInternetScan.Any(n => string.Equals(n.Ssid, ssid, StringComparison.Ordinal));
        var ct = FreshToken();

        try
        {
            // Stored before the trust check, so a retry or a later host join reuses them even if
            // this send fails.
            _lastInternetSsid = ssid;
            _lastInternetPassword = password;

            SetState(new InternetIcsWorkingState(entry.Method, entry.BaseUrl, "Checking it's safe to send the Wi-Fi password…"));
            var trust = await _manager.GetDeviceTrustAsync(ct).ConfigureAwait(false);
            if (ct.IsCancellationRequested) return;
            _log.Log($"  device trust before sending Wi-Fi details: {trust}");
            // Only Unverified blocks the send; any other trust value proceeds.
            if (trust == DeviceTrust.Unverified)
            {
                SetState(entry with { PrefillSsid = ssid, PrefillPassword = password, ErrorMessage = "This Ralvalin5 is connected through a shared network and couldn't be confirmed as a genuine Ralvalin5, so the Wi-Fi password wasn't sent. Plug the Ralvalin5 straight into this PC with an Ethernet cable (or connect to its own Wi-Fi), then try again." });
                return;
            }

            SetState(new InternetIcsWorkingState(entry.Method, entry.BaseUrl, "Sending the Wi-Fi details to the Ralvalin5…", "Network: “" + ssid + "”"));
            var accepted = await _manager.PushStaWifiAsync(ssid, password, ct).ConfigureAwait(false);
            if (ct.IsCancellationRequested) return;
            if (!accepted)
            {
                SetState(entry with { PrefillSsid = ssid, PrefillPassword = password, ErrorMessage = "The Ralvalin5 didn't accept those details. Check them and try again." });
                return;
            }

            // Pending STA join: the revert paths will clear it, but with no summary it does not
            // yet count as finished.
            SetActiveInternet(InternetProvisionMethod.StaJoin, null);
            // A network not seen in any scan may be off, so the user is asked to turn it on before
            // the join is checked.
            if (fromScan)
            {
                await VerifyInternetWifiAsync(entry.Method, entry.BaseUrl, ssid, ct).ConfigureAwait(false);
            }
            else
            {
                SetState(new InternetWifiEnableState(entry.Method, entry.BaseUrl, ssid));
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            SetState(entry with { PrefillSsid = ssid, PrefillPassword = password, ErrorMessage = "Couldn't reach the Ralvalin5: " + ex.Message });
        }
    }

    /// <summary>
    /// Confirmation screen: the user has enabled the network; check that the Ralvalin5
    /// joined it and reaches the internet.
    /// </summary>
    public Task InternetWifiEnabledAsync()
    {
        if (State is not InternetWifiEnableState p) return Task.CompletedTask;
        var ct = FreshToken();
        return VerifyInternetWifiAsync(p.Method, p.BaseUrl, p.Ssid, ct);
    }

    /// <summary>
    /// Checks that the device's Wi-Fi actually joined the chosen network and reaches the
    /// internet. On the device's own Wi-Fi the PC follows it onto the network instead.
    /// </summary>
    private async Task VerifyInternetWifiAsync(ConnectionMethod method, string baseUrl, string ssid, CancellationToken ct)
    {
        try
        {
            // On the device's own Wi-Fi, this PC has to follow the device onto the new network.
            if (method == ConnectionMethod.WiFi)
            {
                await FollowDeviceOntoWifiAsync(method, baseUrl, ssid, null, ct).ConfigureAwait(false);
                return;
            }

            SetState(new InternetIcsWorkingState(method, baseUrl,
                "Waiting for the Ralvalin5 to join “" + ssid + "”…",
                "The Ralvalin5 is restarting its Wi-Fi. This can take up to a minute."));
            // Up to the 60 s join budget.
            var sta = await WaitForDeviceStaJoinAsync(ssid, ct).ConfigureAwait(false);
            if (ct.IsCancellationRequested) return;

            if (sta is null || !sta.Joined)
            {
                // Any reported failure suggests a wrong password; otherwise the network may be off
                // or out of range.
                var reason = sta is not null && sta.Failures > 0
                    ? "The Ralvalin5 couldn't join “" + ssid + "”. The password may be wrong."
                    : "The Ralvalin5 didn't join “" + ssid + "”. Check that the network is on and in range, and that the name and password are right.";
                SetState(new InternetWifiFailedState(method, baseUrl, ssid, reason));
                return;
            }

            SetState(new InternetIcsWorkingState(method, baseUrl,
                "Checking the Ralvalin5's internet access…",
                $"The Ralvalin5 joined “{ssid}” ({sta.WifiAddress}). Asking it to contact its update server…"));
            var status = await CheckDeviceInternetBoundedAsync(ct).ConfigureAwait(false);
            if (ct.IsCancellationRequested) return;

            if (status == DeviceInternetStatus.Online)
            {
                SetActiveInternet(InternetProvisionMethod.StaJoin, "The Ralvalin5 joined “" + ssid + "” and can reach the internet.");
                SetState(new InternetActiveState(method, baseUrl, InternetProvisionMethod.StaJoin, _activeInternetSummary));
                return;
            }

            // Joined but offline with Ethernet still connected: the user is asked to unplug.
            if (sta.EthernetConnected)
            {
                var hostSsid = await _manager.GetHostWifiSsidAsync(ct).ConfigureAwait(false);
                // The unplug screen is told whether this PC is already on that network.
                SetState(new InternetUnplugEthernetState(method, baseUrl, ssid, sta.WifiAddress,
                    string.Equals(hostSsid, ssid, StringComparison.Ordinal)));
                return;
            }

            SetState(new InternetWifiFailedState(method, baseUrl, ssid,
                "The Ralvalin5 joined “" + ssid + "” but still can't reach the internet. Check that the network has internet access."));
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            SetState(new InternetWifiFailedState(method, baseUrl, ssid, "Something went wrong: " + ex.Message));
        }
    }

    /// <summary>The user unplugged the Ethernet cable — follow the device onto its Wi-Fi network.</summary>
    public Task EthernetUnpluggedAsync()
    {
        if (State is not InternetUnplugEthernetState us) return Task.CompletedTask;
        var ct = FreshToken();
        return FollowDeviceOntoWifiAsync(us.Method, us.BaseUrl, us.Ssid, us.WifiAddress, ct);
    }

    /// <summary>
    /// Finds the device on the network it just joined (moving this PC onto that network when
    /// needed), makes it the session's target and checks its internet access there.
    /// </summary>
    private async Task FollowDeviceOntoWifiAsync(ConnectionMethod method, string baseUrl, string ssid, string? knownAddress, CancellationToken ct)
    {
        try
        {
            string? found = null;
            // From the device's own Wi-Fi the 15 s quick search is skipped; this PC moves first.
            if (method != ConnectionMethod.WiFi)
            {
                SetState(new InternetIcsWorkingState(method, baseUrl,
                    "Looking for the Ralvalin5 on “" + ssid + "”…",
                    "Checking whether this PC can already reach it on that network."));
                found = await TryFindDeviceAsync(knownAddress, TimeSpan.FromSeconds(15), ct).ConfigureAwait(false);
                if (ct.IsCancellationRequested) return;
            }

            // A device found already implies this PC shares its network, so no host join is made.
            var hostSsid = found is null
                ? await _manager.GetHostWifiSsidAsync(ct).ConfigureAwait(false)
                : ssid;
            if (!string.Equals(hostSsid, ssid, StringComparison.Ordinal))
            {
                SetState(new InternetIcsWorkingState(method, baseUrl,
                    "Connecting this PC to “" + ssid + "”…",
                    "So the app can keep talking to the Ralvalin5 on that network."));
                // Both flags are set before the join, so even a failed join is reverted on stop or
                // disconnect.
                _internetLinkMoved = true;
                _hostWifiChanged = true;
                // An empty password is used when none was recorded, as for an open network.
                var joined = await _manager.JoinHostToWifiAsync(ssid, _lastInternetPassword ?? string.Empty, ct).ConfigureAwait(false);
                if (ct.IsCancellationRequested) return;
                if (!joined)
                {
                    SetState(new InternetWifiFailedState(method, baseUrl, ssid,
                        "This PC couldn't connect to “" + ssid + "”. Check that the network is on and the password is right."));
                    return;
                }
            }
            // Set whether or not this PC moved; stopping then leaves instead of reconnecting over
            // the old route.
            _internetLinkMoved = true;

            if (found is null)
            {
                SetState(new InternetIcsWorkingState(method, baseUrl,
                    "Looking for the Ralvalin5 on “" + ssid + "”…",
                    "Waiting for it to finish joining the network."));
                // After a host move the device may still be joining, so the full 60 s budget
                // applies.
                found = await TryFindDeviceAsync(knownAddress, StaJoinBudget, ct).ConfigureAwait(false);
            }
            if (ct.IsCancellationRequested) return;
            if (found is null)
            {
                SetState(new InternetWifiFailedState(method, baseUrl, ssid,
                    "The Ralvalin5 didn't appear on “" + ssid + "”. This usually means the network name or password was wrong, or the network wasn't on."));
                return;
            }

            // The target changes first, so the method switch and every later call resolve to the
            // new address.
            _manager.SetSessionDeviceTarget(found);
            _method = ConnectionMethod.ExistingNetwork;
            var newBase = _manager.GetDeviceBaseUrl(ConnectionMethod.ExistingNetwork);
            _log.Log($"  device found on {ssid} at {found} (session url {newBase})");

            SetState(new InternetIcsWorkingState(ConnectionMethod.ExistingNetwork, newBase,
                "Checking the Ralvalin5's internet access…",
                "Found the Ralvalin5 on “" + ssid + "”. Asking it to contact its update server…"));
            var status = await CheckDeviceInternetBoundedAsync(ct).ConfigureAwait(false);
            if (ct.IsCancellationRequested) return;

            var network = await SafeGetDeviceNetworkAsync(ct).ConfigureAwait(false);
            // A failed read keeps the previous network details.
            _connectedDeviceNetwork = network ?? _connectedDeviceNetwork;
            if (ct.IsCancellationRequested) return;

            if (status == DeviceInternetStatus.Online)
            {
                SetActiveInternet(InternetProvisionMethod.StaJoin,
                    "The Ralvalin5 joined “" + ssid + "” and can reach the internet." +
                    (_hostWifiChanged
                        ? " This PC was connected to “" + ssid + "” too, and will switch back when you stop or disconnect."
                        : " This PC reaches it over that network."));
                SetState(new InternetActiveState(ConnectionMethod.ExistingNetwork, newBase, InternetProvisionMethod.StaJoin, _activeInternetSummary));
                return;
            }

            SetState(new InternetWifiFailedState(ConnectionMethod.ExistingNetwork, newBase, ssid,
                "The Ralvalin5 is on “" + ssid + "” but still can't reach the internet. Check that the network has internet access."));
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            SetState(new InternetWifiFailedState(method, baseUrl, ssid, "Something went wrong: " + ex.Message));
        }
    }

    /// <summary>Polls for the device on the network every 3 s until found or the budget runs out.</summary>
    private async Task<string?> TryFindDeviceAsync(string? knownAddress, TimeSpan budget, CancellationToken ct)
    {
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Only this budget's expiry returns null; a caller's cancellation propagates.
        bounded.CancelAfter(budget);
        try
        {
            while (!bounded.IsCancellationRequested)
            {
                var found = await _manager.FindDeviceOnNetworkAsync(knownAddress, bounded.Token).ConfigureAwait(false);
                if (found is not null) return found;
                // Polls every 3 s. A 15 s budget allows about five lookups.
                await Task.Delay(TimeSpan.FromSeconds(3), bounded.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
        return null;
    }

    /// <summary>
    /// Polls the device's Wi-Fi status until it has joined, has clearly failed, or the
    /// join budget runs out; returns the last status seen.
    /// </summary>
    private async Task<Fl5StaStatus?> WaitForDeviceStaJoinAsync(string ssid, CancellationToken ct)
    {
        var deadline = DateTimeOffset.UtcNow + StaJoinBudget;
        Fl5StaStatus? last = null;
        // A first 3 s pause while the device restarts its Wi-Fi. A cancellation here propagates to
        // the caller's catch.
        await Task.Delay(TimeSpan.FromSeconds(3), ct).ConfigureAwait(false);
        while (DateTimeOffset.UtcNow < deadline && !ct.IsCancellationRequested)
        {
            var status = await _manager.GetDeviceStaStatusAsync(ct).ConfigureAwait(false);
            if (status is not null)
            {
                last = status;
                if (status.Joined) return status;
                // A second failure while not connecting ends the wait early; one failure keeps
                // polling.
                if (status.Failures >= 2 && !status.Connecting) return status;
                SetDetail(status.Connecting
                    ? "The Ralvalin5 is connecting to “" + ssid + "”…"
                    : "Waiting for the Ralvalin5 to report its Wi-Fi connection…");
            }
            // With the 60 s budget and the first read at 3 s, there are at most about 19 reads.
            await Task.Delay(TimeSpan.FromSeconds(3), ct).ConfigureAwait(false);
        }
        // Null only if every read returned nothing.
        return last;
    }

    /// <summary>Re-runs the Wi-Fi scan so the user can drop back to "choose a network".</summary>
    public Task RetryInternetWifiAsync()
    {
        if (State is not InternetWifiFailedState cs) return Task.CompletedTask;
        return ScanInternetWifiAsync(cs.Method, cs.BaseUrl);
    }

    /// <summary>Reverts whatever the network provisioning changed, then returns to
    /// <see cref="ConnectedState"/> so the session can end normally.</summary>
    public async Task StopInternetAsync()
    {
        if (State is not InternetActiveState active) return;
        // Nothing was changed, so stopping is just leaving the internet screens.
        if (active.Provided == InternetProvisionMethod.AlreadyOnline)
        {
            CancelInternet();
            return;
        }
        var ct = FreshToken();
        // Captured before the revert, which resets the flag.
        var linkMoved = _internetLinkMoved;
        try
        {
            SetState(new InternetIcsWorkingState(active.Method, active.BaseUrl, "Turning internet access back off…"));
            await RevertActiveInternetAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch { }

        // A failed or cancelled revert still goes on to this step.
        if (linkMoved)
        {
            // The Ralvalin5 was moved onto the configured Wi-Fi network — stopping internet
            // means leaving it, otherwise the session would claim a connection that's gone.
            try { await _manager.LeaveFl5ApAsync(ct).ConfigureAwait(false); }
            catch { }
            // The old route may be gone, so the session ends here instead of reconnecting.
            SetState(new DisconnectedState(
                "Internet access turned off. The Ralvalin5 has left the Wi-Fi network. " +
                "Plug its Ethernet cable back in (or use its Wi-Fi), then reconnect."));
            return;
        }

        // Back to the connected screen over the same route, re-reading the device's internet.
        await EnterConnectedAsync(active.Method, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Abandons an in-progress internet-provisioning step without reverting anything that
    /// was already turned on — back to <see cref="ConnectedState"/>.
    /// </summary>
    public void CancelInternet()
    {
        if (State is not InternetStateBase cs) return;
        FreshToken();
        // Provisioning without a summary is not reported as active.
        var active = _activeInternetSummary is null ? null : _activeInternet;
        // Active provisioning counts as internet even if the device's own last check said offline.
        SetState(new ConnectedState(cs.Method, cs.BaseUrl, _deviceHasInternet || active.HasValue, active, _connectedDeviceNetwork));
    }

    // ====== Internet provisioning state helpers ======

    private void SetActiveInternet(InternetProvisionMethod method, string? summary)
    {
        _activeInternet = method;
        _activeInternetSummary = summary;
    }

    /// <summary>
    /// Reverts whatever the current internet provisioning changed: stops sharing for ICS,
    /// clears the device's Wi-Fi for STA-join, and restores this PC's Wi-Fi if it was moved.
    /// Best-effort — a failed revert is logged but never blocks the user from moving on.
    /// </summary>
    private async Task RevertActiveInternetAsync(CancellationToken ct)
    {
        try
        {
            // AlreadyOnline and a null method have nothing device-side to undo.
            switch (_activeInternet)
            {
                case InternetProvisionMethod.Ics:
                    await _manager.StopIcsAsync(ct).ConfigureAwait(false);
                    break;
                case InternetProvisionMethod.StaJoin:
                    await _manager.ClearStaWifiAsync(ct).ConfigureAwait(false);
                    break;
            }
            // This PC's Wi-Fi is restored after the device-side revert.
            if (_hostWifiChanged)
                await _manager.RestoreHostWifiAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _log.Log("Internet revert failed: " + ex.Message);
        }
        finally
        {
            // Cleared even on failure or cancellation, so a revert is never attempted twice.
            _activeInternet = null;
            _activeInternetSummary = null;
            _hostWifiChanged = false;
            _internetLinkMoved = false;
        }
    }

    /// <summary>
    /// Re-reads the device's network and internet while <see cref="ConnectedState"/> shows
    /// (for the window title); null on every other screen.
    /// </summary>
    public async Task<ConnectionInfo?> RefreshConnectionInfoAsync()
    {
        if (State is not ConnectedState cs) return null;
        // Runs without a cancellation token; only the 3 s cap inside bounds the network read.
        var network = await SafeGetDeviceNetworkAsync(CancellationToken.None).ConfigureAwait(false);
        var internet = await _manager.DeviceHasInternetAsync().ConfigureAwait(false);
        return new ConnectionInfo(cs.Method, network!, internet);
    }

    // ====== Disconnect ======
    public bool HasChangesToRevert => _wiredSnapshot is not null || _wifiApSnapshot is not null || _activeInternet is not null || _hostWifiChanged;

    /// <summary>
    /// Reverts in order (wired config, AP flags, internet provisioning), then leaves. Each record
    /// is cleared only after its own restore returns, so a failure leaves the rest for another
    /// attempt. A pending STA join counts as a change to revert.
    /// </summary>
    public async Task DisconnectAsync()
    {
        var ct = FreshToken();
        try
        {
            if (_wiredSnapshot is not null)
            {
                await _manager.RestoreWiredConfigAsync(_wiredSnapshot, ct).ConfigureAwait(false);
                _wiredSnapshot = null;
            }

            if (_wifiApSnapshot is not null)
            {
                // Only revert the AP flags it had before this session.
                await _manager.RestoreApConfigAsync(
                    _wifiApSnapshot.OriginalEnableAp,
                    _wifiApSnapshot.OriginalEnableSsid, ct).ConfigureAwait(false);
                _wifiApSnapshot = null;
            }

            // Revert whatever internet provisioning was applied this session.
            if (_activeInternet is not null || _hostWifiChanged)
                await RevertActiveInternetAsync(ct).ConfigureAwait(false);

            // The device's AP is left after every route, wired included.
            await _manager.LeaveFl5ApAsync(ct).ConfigureAwait(false);
            SetState(new DisconnectedState());
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            SetState(new ErrorState("Disconnect failed: " + ex.Message));
        }
    }
}
