using DorreRel.Core.Models;

namespace DorreRel.Core.Abstractions;

/// <summary>
/// Wi-Fi machinery for FUEL Switch 5: platform control of the adapter and the SoftAP join, plus
/// short-lived HTTP probes, the device selector (<c>POST /api/method</c>), and internet
/// provisioning on the device's uplink (ICS on Wired, STA wifi_set/wifi_join on Wi-Fi). Entry: <see cref="ProbeWiredAsync"/>.
/// </summary>
public interface IFl5ConnectionManager
{
    /// <summary>True when the implementation replays recorded responses rather than driving a real
    /// platform adapter. The UI can use this to <c>DevLog</c> that the session is on fake data.</summary>
    bool IsMock { get; }

    /// <summary>Fires with a user-facing line for each major step in the Wi-Fi join + bring-up.</summary>
    event EventHandler<string>? ProgressChanged;

    /// <summary>
    /// Probes the Sw5's wired entrypoint — see <c>wired-discovery.md</c>: reach
    /// <c>wiredBaseUrl</c> (<c>192.168.0.26</c>) and give an OS-visible wired-interface hint. On
    /// success, <see cref="GetDeviceBaseUrl"/> and the Wired mode methods target the wired address.
    /// </summary>
    Task<bool> ProbeWiredAsync(CancellationToken ct = default);

    /// <summary>True when any candidate address — wired, SoftAP, whitelisted fallback, or
    /// already-recorded <c>WiredBaseUrl</c> — answers <c>GET /api/device/info</c>.</summary>
    Task<bool> ProbeDevicePresentAsync(CancellationToken ct = default);

    /// <summary>
    /// Scans every local <c>192.168.x.x</c> interface the OS can see and probes its /24 for a
    /// FUEL 5 device. The "Hotspot" selection path: identifies the bridge interface, discovers
    /// the host address of the device behind it (it hands out <c>.30..40</c>), then returns the
    /// reachable devices by <see cref="Fl5DiscoveredDevice.Confidence"/> then latency.
    /// </summary>
    Task<IReadOnlyList<Fl5DiscoveredDevice>> DiscoverReachableDevicesAsync(CancellationToken ct = default);

    /// <summary>Target an already-selected address with no OS preflight. The hotspot path.</summary>
    void SetSessionDeviceTarget(string baseUrl);
    /// <summary>
    /// Checked first when joining the device's Wi-Fi. False shows the Wi-Fi-disabled screen before
    /// any scan is made.
    /// </summary>
    Task<bool> IsWifiEnabledAsync(CancellationToken ct = default);
    /// <summary>
    /// Each result carries Secured and Bssid. The coordinator runs this alongside device discovery
    /// at start, then every 2 s in its scan phase. There it joins the first open result before
    /// considering a secured one.
    /// </summary>
    Task<IReadOnlyList<WifiNetwork>> ScanForFl5ApAsync(CancellationToken ct = default);

    /// <summary>
    /// Active-probe confirm: <c>true</c> when a scan result matching <paramref name="ssid"/> and
    /// <paramref name="bssid"/> (when supplied) is in a fresh scan. Lets the user move from
    /// open → hidden-with-password in a single follow-up step without our UI needing to know
    /// which mode the device is currently broadcasting in. Returns <c>false</c> when the scan
    /// finds nothing — including the realistic case where the user is still open and hasn't
    /// applied the change yet.
    /// </summary>
    Task<bool> IsApPresentAsync(string ssid, string bssid, CancellationToken ct = default);

    /// <summary>
    /// The BSSID the host is currently associated with. Returns null when the host is not
    /// associated or the platform check is unavailable.
    /// </summary>
    Task<string?> GetConnectedBssidAsync(CancellationToken ct = default);

    /// <summary>
    /// FUELLINK-side truth for the device's network state: what the firmware itself reports.
    /// Returns a null record rather than something partial when the device cannot be reached.
    /// <para>Layers 1 and 2 are existing calls; layer 3 is best effort (<c>internal_scan</c>).</para>
    /// </summary>
    Task<Fl5DeviceNetwork?> GetDeviceNetworkAsync(CancellationToken ct = default);
    /// <param name="ssid">If null, uses the SSID from the last <see cref="BootstrapApAsync"/>.</param>
    Task<bool> JoinFl5ApAsync(string? ssid, CancellationToken ct = default);

    /// <summary>
    /// Forces the bootstrap SSID up: flip globals → renew → wait → scan+join. Used when the user
    /// taps Configure on a whitelisted MAC, or
    /// when the device is already reachable over a different base URL. On success, <c>WifiSsid</c>,
    /// <c>WifiPassword</c>, and <c>WifiBssid</c> are populated from the current device config and
    /// persisted to the credential store.
    /// </summary>
    Task<Fl5ApBootstrap> BootstrapApAsync(CancellationToken ct = default);

    /// <summary>Joins a secured Sw5 SoftAP with <paramref name="password"/>, matching the chosen <paramref name="bssid"/> when supplied.</summary>
    Task<bool> JoinFl5ApSecuredAsync(string ssid, string password, string? bssid = null, CancellationToken ct = default);

    /// <summary>
    /// Writes <c>enableAp</c>/<c>enableSsid</c> back to the device. Used by "Configure Sw5 Wi-Fi
    /// settings..." once the user has chosen the new mode, to preserve the bootstrap toggles that
    /// <see cref="BootstrapApAsync"/> forced up.
    /// </summary>
    Task RestoreApConfigAsync(bool enableAp, bool enableSsid, CancellationToken ct = default);

    /// <summary>
    /// Lightweight HTTP reachability check against an explicit base URL. Used to
    /// recognise a wired LAN address as an alternate path to the same device.
    /// </summary>
    Task<bool> ProbeDeviceReachableAsync(string baseUrl, CancellationToken ct = default);

    /// <summary>
    /// Reads MAC + enableIp via WMI, then sets enableIp=1 if it was 0. Only call in Wired mode.
    /// </summary>
    Task<Fl5WiredSnapshot> SnapshotWiredConfigAsync(CancellationToken ct = default);

    /// <summary>
    /// Takes the snapshot SnapshotWiredConfigAsync returned. The coordinator holds one only after a
    /// retried wired connect and drops it once the restore returns.
    /// </summary>
    Task RestoreWiredConfigAsync(Fl5WiredSnapshot snapshot, CancellationToken ct = default);
    /// <summary>
    /// Called last on disconnect, after every other revert, and when stopping internet after the
    /// device's link moved. Only the stop path ignores its failures.
    /// </summary>
    Task LeaveFl5ApAsync(CancellationToken ct = default);

    /// <summary>
    /// Inferred device base URL from the active provisioning method (<c>ExistingNetwork</c>
    /// follows the selected device-reported address).
    /// </summary>
    string GetDeviceBaseUrl(ConnectionMethod method);

    /// <summary>
    /// True when the device itself has internet, per its own <c>GET /api/device/info</c> —
    /// <c>state.value == 4</c>. The firmware only reaches 4 once its <c>connectivity_check</c>
    /// has pinged 8.8.8.8:53/1.1.1.1:53 successfully, so it is a proof of real uplink, not a
    /// guess. Best effort: false on any failure, so the optimistic paths stay optimistic.
    /// </summary>
    Task<bool> DeviceHasInternetAsync(CancellationToken ct = default);

    /// <summary>
    /// Whether this can share the device's current route; cheap identity checks first, then one device request.
    /// </summary>
    Task<InternetProvisioningCapability> CheckInternetProvisioningAsync(ConnectionMethod method, CancellationToken ct = default);

    /// <summary>Connection Sharing via <c>POST /api/wifi/ics/start</c>. Surfaces <c>failure_step</c>/<c>details</c> on failure.</summary>
    Task<bool> StartIcsAsync(CancellationToken ct = default);

    /// <summary>Tear down ICS via <c>POST /api/wifi/ics/stop</c>. Best effort.</summary>
    Task StopIcsAsync(CancellationToken ct = default);

    /// <summary>
    /// Push STA creds via the two-request dance: <c>wifi_set</c> (always sets <c>enable:1</c>) then
    /// <c>wifi_join</c>. Keeps the Sw5 SoftAP up alongside. Verified HTTP 200s.
    /// </summary>
    Task<bool> PushStaWifiAsync(string ssid, string password, CancellationToken ct = default);

    /// <summary>Tear down the device's STA — the inverse of the two-request push: <c>wifi_leave</c> drops the association, <c>wifi_set {enable: 0}</c> disables STA. Best effort.</summary>
    Task ClearStaWifiAsync(CancellationToken ct = default);

    /// <summary>
    /// The device's own view of its internet — <c>GET /api/wifi/sta</c>'s <c>connectivity</c>, not
    /// the device reporting itself. Shares the firmware's only real check (a 2s TCP connect to an
    /// anycast resolver), but takes two of its once-a-second results a second apart before believing
    /// an outage; one failure after some online is <c>Unknown</c>, which a caller keeps its last show.
    /// </summary>
    Task<DeviceInternetStatus> CheckDeviceInternetAsync(CancellationToken ct = default);

    /// <summary>
    /// What the host is connected to right now — switch or uplink, Wi-Fi or Ethernet — with the
    /// <c>192.168.0.x</c> address the Sw5 would take on each. The host side of the connectivity
    /// the device check otherwise only sees from one end.
    /// </summary>
    Task<IReadOnlyList<NetworkInterfaceInfo>> GetHostInternetConnectionsAsync(CancellationToken ct = default);

    /// <summary>What the Sw5's Wi-Fi radio can join right now (<c>GET /api/wifi/available</c>).</summary>
    Task<IReadOnlyList<AvailableWifiNetwork>> ScanAvailableWifiNetworksAsync(CancellationToken ct = default);

    /// <summary>The device's STA status — one read of both endpoints the first-run page already uses.</summary>
    Task<Fl5StaStatus> GetDeviceStaStatusAsync(CancellationToken ct = default);

    /// <summary>The host's own current Wi-Fi network (the netsh second stage's SSID) for restoring, or null.</summary>
    Task<string?> GetHostWifiSsidAsync(CancellationToken ct = default);

    /// <summary>
    /// Host joins a Wi-Fi network itself — second stage of wifi-direct STA. Then re-discovers the
    /// device by its MAC: after the profile changes, the device may hold a new DHCP lease. False
    /// if the join or the re-discovery fails.
    /// </summary>
    Task<bool> JoinHostToWifiAsync(string ssid, string password, CancellationToken ct = default);

    /// <summary>Best effort: put the host back on its network (SSID recorded before the join).</summary>
    Task RestoreHostWifiAsync(CancellationToken ct = default);

    /// <summary>
    /// Find the device on the current host network when its address changed (DHCP lease expiry —
    /// easier to hit once the STA association is dropped). Reads the ARP neighbour table entry
    /// matching the committed MAC, then verifies the found address answers
    /// <c>/api/device/info</c>, returning the verified address or <c>null</c>.
    /// </summary>
    Task<string?> FindDeviceOnNetworkAsync(string? knownAddress, CancellationToken ct = default);

    /// <summary>Verify the currently-selected device target.</summary>
    Task<DeviceTrust> GetDeviceTrustAsync(CancellationToken ct = default);

    /// <summary>
    /// Host-side restore for the abort path: broadcast full flush + DHCP re-renew if a pending
    /// snapshot is present (so the "Compensate / Reboot host" warning flow can proceed
    /// entirely from the app, no terminal at wherever the Sw5 sits). No-op otherwise.
    /// </summary>
    void RestorePendingHostChanges();
}
