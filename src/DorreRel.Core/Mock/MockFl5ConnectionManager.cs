/*
 * Implements IFl5ConnectionManager with fixed results returned after fixed Task.Delay pauses, so
 * connection and internet-provisioning flows can run without a device. Public settable properties
 * choose the outcomes. Private fields carry state from one call to the next: a successful
 * PushStaWifiAsync drives GetDeviceStaStatusAsync and CheckDeviceInternetAsync, a successful
 * FindDeviceOnNetworkAsync makes both internet checks report online, and ClearStaWifiAsync resets
 * both flags. Every delay takes the cancellation token, so cancelling makes the awaited task throw
 * TaskCanceledException.
 */
using DorreRel.Core.Abstractions;
using DorreRel.Core.Models;

namespace DorreRel.Core.Mock;

public sealed class MockFl5ConnectionManager : IFl5ConnectionManager
{
    /// <summary>
    /// Counts ProbeWiredAsync calls for the whole life of the instance and is never reset, so once
    /// the threshold is reached every later probe also reports reachable.
    /// </summary>
    private int _wiredProbeCount;
    /// <summary>
    /// True only after a PushStaWifiAsync whose delay completed while InternetProvisioningSucceeds
    /// was true; cleared by ClearStaWifiAsync.
    /// </summary>
    private bool _staPushed;
    /// <summary>
    /// Set by a successful FindDeviceOnNetworkAsync and kept until ClearStaWifiAsync, which makes
    /// both internet checks report online.
    /// </summary>
    private bool _foundOnNetwork;
    /// <summary>
    /// Status polls since the last push; PushStaWifiAsync resets it.
    /// </summary>
    private int  _staStatusPolls;
    /// <summary>
    /// SSID from the last push, reported by GetDeviceStaStatusAsync; ClearStaWifiAsync does not
    /// clear it.
    /// </summary>
    private string? _staSsid;

    public bool IsMock => true;
    /// <summary>
    /// Raised only by the join methods; the first message fires on the caller's thread, but later
    /// ones follow ConfigureAwait(false) and may fire on a thread-pool thread, so UI subscribers
    /// must marshal.
    /// </summary>
    public event EventHandler<string>? ProgressChanged;

    public Task<bool> IsWifiEnabledAsync(CancellationToken ct = default) => Task.FromResult(true);

    public async Task<bool> ProbeWiredAsync(CancellationToken ct = default)
    {
        await Task.Delay(700, ct).ConfigureAwait(false);
        // Interlocked keeps the count exact under concurrent probes; with the default threshold of
        // 3, probes one and two return false and the third and later return true.
        return Interlocked.Increment(ref _wiredProbeCount) >= WiredReachableOnProbe;
    }

    public async Task<bool> ProbeDevicePresentAsync(CancellationToken ct = default)
    {
        await Task.Delay(500, ct).ConfigureAwait(false);
        return DevicePresentOnNetwork;
    }

    /// <summary>
    /// When set, discovery returns this list as is, even when empty or when DevicePresentOnNetwork
    /// is false.
    /// </summary>
    public IReadOnlyList<Fl5DiscoveredDevice>? ReachableDevices { get; set; }

    public async Task<IReadOnlyList<Fl5DiscoveredDevice>> DiscoverReachableDevicesAsync(CancellationToken ct = default)
    {
        await Task.Delay(500, ct).ConfigureAwait(false);
        if (ReachableDevices is not null)
        {
            return ReachableDevices;
        }

        if (!DevicePresentOnNetwork)
        {
            return Array.Empty<Fl5DiscoveredDevice>();
        }

        // Built anew on each call: one device whose Id matches its direct-Ethernet address, with a
        // direct-Ethernet and a Wi-Fi interface.
        var device = new Fl5DiscoveredDevice(
            Id: "169.254.10.20",
            Interfaces: new[]
            {
                new Fl5DeviceInterface(Fl5InterfaceKind.DirectEthernet, "https://169.254.10.20", "169.254.10.20", null, "Direct Ethernet cable", false),
                new Fl5DeviceInterface(Fl5InterfaceKind.Wifi, "https://192.168.1.50", "192.168.1.50", "MockHomeWiFi", "Wi-Fi “MockHomeWiFi”", true)
            });
        return new[] { device };
    }

    /// <summary>
    /// Read by both ScanForFl5ApAsync and IsApPresentAsync, so replacing it changes both.
    /// </summary>
    public IReadOnlyList<WifiNetwork> ScannedNetworks { get; set; } = new[]
    {
        new WifiNetwork("Ralvalin5", "aa:bb:cc:dd:ee:01", 78, false),
    };

    public async Task<IReadOnlyList<WifiNetwork>> ScanForFl5ApAsync(CancellationToken ct = default)
    {
        await Task.Delay(900, ct).ConfigureAwait(false);
        return ScannedNetworks;
    }

    public async Task<bool> IsApPresentAsync(string ssid, string? bssid, CancellationToken ct = default)
    {
        await Task.Delay(300, ct).ConfigureAwait(false);
        // Matches on SSID or BSSID, case-insensitively; a null bssid means only the SSID counts,
        // so ssid "Other" with bssid "AA:BB:CC:DD:EE:01" still finds the default entry.
        return ScannedNetworks.Any(n => string.Equals(n.Ssid, ssid, StringComparison.OrdinalIgnoreCase) ||
                                        (bssid is not null && string.Equals(n.Bssid, bssid, StringComparison.OrdinalIgnoreCase)));
    }

    public bool WifiJoinSucceeds { get; set; } = true;

    public Task<string?> GetConnectedBssidAsync(CancellationToken ct = default) => Task.FromResult<string?>("aa:bb:cc:dd:ee:ff");

    public Task<Fl5DeviceNetwork> GetDeviceNetworkAsync(CancellationToken ct = default) =>
        Task.FromResult(new Fl5DeviceNetwork(false, true, "MockHomeWiFi", null));

    /// <summary>
    /// Three messages, each followed by 400 ms, so a join takes about 1.2 s; the scan list is not
    /// consulted and the result is just WifiJoinSucceeds.
    /// </summary>
    public async Task<bool> JoinFl5ApAsync(string ssid, CancellationToken ct = default)
    {
        ProgressChanged?.Invoke(this, $"Asking Windows to join {ssid}…");
        await Task.Delay(400, ct).ConfigureAwait(false);
        ProgressChanged?.Invoke(this, "Waiting for Wi-Fi to connect…");
        await Task.Delay(400, ct).ConfigureAwait(false);
        ProgressChanged?.Invoke(this, "Wi-Fi connected. Waiting for the Ralvalin5 to respond…");
        await Task.Delay(400, ct).ConfigureAwait(false);
        return WifiJoinSucceeds;
    }

    public async Task<Fl5ApBootstrap> BootstrapApAsync(CancellationToken ct = default)
    {
        ProgressChanged?.Invoke(this, "Reading Wi-Fi settings from the Ralvalin5…");
        await Task.Delay(400, ct).ConfigureAwait(false);
        ProgressChanged?.Invoke(this, "Applying settings…");
        await Task.Delay(400, ct).ConfigureAwait(false);
        // Both original flags are false; RestoreApConfigAsync ignores whatever flags it is given
        // and only waits.
        return new Fl5ApBootstrap("Ralvalin5", "ralvalin5", OriginalEnableAp: false, OriginalEnableSsid: false);
    }

    /// <summary>
    /// Password and bssid are ignored; behaves exactly like JoinFl5ApAsync.
    /// </summary>
    public async Task<bool> JoinFl5ApSecuredAsync(string ssid, string password, string? bssid = null, CancellationToken ct = default)
    {
        ProgressChanged?.Invoke(this, $"Asking Windows to join {ssid}…");
        await Task.Delay(400, ct).ConfigureAwait(false);
        ProgressChanged?.Invoke(this, "Waiting for Wi-Fi to connect…");
        await Task.Delay(400, ct).ConfigureAwait(false);
        ProgressChanged?.Invoke(this, "Wi-Fi connected. Waiting for the Ralvalin5 to respond…");
        await Task.Delay(400, ct).ConfigureAwait(false);
        return WifiJoinSucceeds;
    }

    public Task RestoreApConfigAsync(bool enableAp, bool enableSsid, CancellationToken ct = default) =>
        Task.Delay(300, ct);

    /// <summary>
    /// Returns true for any baseUrl.
    /// </summary>
    public async Task<bool> ProbeDeviceReachableAsync(string baseUrl, CancellationToken ct = default)
    {
        await Task.Delay(300, ct).ConfigureAwait(false);
        return true;
    }

    public async Task<Fl5WiredSnapshot?> SnapshotWiredConfigAsync(CancellationToken ct = default)
    {
        await Task.Delay(400, ct).ConfigureAwait(false);
        return new Fl5WiredSnapshot("ralvalin5", true, new IpConfig(false, "", 0, "", ""), false, false);
    }

    public Task RestoreWiredConfigAsync(Fl5WiredSnapshot snapshot, CancellationToken ct = default) =>
        Task.Delay(400, ct);

    public Task LeaveFl5ApAsync(CancellationToken ct = default) => Task.Delay(300, ct);

    // ----- Internet provisioning (ICS / STA) mocks -----

    public bool DeviceOnline { get; set; }

    /// <summary>
    /// Unlike CheckDeviceInternetAsync, this neither waits nor looks at a pushed STA configuration.
    /// </summary>
    public Task<bool> DeviceHasInternetAsync(CancellationToken ct = default) => Task.FromResult(DeviceOnline || _foundOnNetwork);

    public async Task<InternetProvisioningCapability> CheckInternetProvisioningAsync(ConnectionMethod method, CancellationToken ct = default)
    {
        await Task.Delay(500, ct).ConfigureAwait(false);
        // Internet sharing is offered only for Wired: a non-wired method gets the cable message,
        // Wired with IcsAvailableInMock false gets IcsBlockedReasonInMock, and Wired with it true
        // gets a null reason plus both adapter names. The fourth argument is true in every case.
        bool methodOk = method == ConnectionMethod.Wired;
        bool icsOk    = IcsAvailableInMock && methodOk;
        return new InternetProvisioningCapability(
            icsOk,
            icsOk ? null
                  : method != ConnectionMethod.Wired ? "Internet sharing needs a wired Ralvalin5; connect the Ethernet cable to use it."
                  : IcsBlockedReasonInMock,
            icsOk ? "Wi-Fi (Mock Network)" : null,
            true,
            icsOk ? "Ethernet 3 (Mock USB Ethernet)" : null);
    }

    public bool IcsAvailableInMock { get; set; } = true;
    public string IcsBlockedReasonInMock { get; set; } = "Internet sharing is disabled by policy on this PC.";

    public bool InternetProvisioningSucceeds { get; set; } = true;
    public bool EthernetBlocksWifiInternet { get; set; } = true;

    public async Task<bool> StartIcsAsync(CancellationToken ct = default)
    {
        await Task.Delay(900, ct).ConfigureAwait(false);
        return InternetProvisioningSucceeds;
    }

    public Task StopIcsAsync(CancellationToken ct = default) => Task.Delay(400, ct);

    public async Task<bool> PushStaWifiAsync(string ssid, string password, CancellationToken ct = default)
    {
        // The counter and SSID are set before the delay, so a cancelled push still resets polling
        // but leaves _staPushed unchanged.
        _staStatusPolls = 0;
        _staSsid        = ssid;
        await Task.Delay(900, ct).ConfigureAwait(false);
        // Set only after the delay completes, from the property's value at that moment.
        _staPushed = InternetProvisioningSucceeds;
        return InternetProvisioningSucceeds;
    }

    public Task ClearStaWifiAsync(CancellationToken ct = default)
    {
        _staPushed      = false;
        _foundOnNetwork = false;
        return Task.Delay(300, ct);
    }

    public async Task<DeviceInternetStatus> CheckDeviceInternetAsync(CancellationToken ct = default)
    {
        await Task.Delay(1500, ct).ConfigureAwait(false);
        // Example: after a successful push with the default EthernetBlocksWifiInternet of true,
        // this stays Offline until FindDeviceOnNetworkAsync succeeds or DeviceOnline is set.
        return DeviceOnline || _foundOnNetwork || (_staPushed && !EthernetBlocksWifiInternet)
            ? DeviceInternetStatus.Online
            : DeviceInternetStatus.Offline;
    }

    public async Task<IReadOnlyList<NetworkInterfaceInfo>> GetHostInternetConnectionsAsync(CancellationToken ct = default)
    {
        await Task.Delay(400, ct).ConfigureAwait(false);
        return new List<NetworkInterfaceInfo>
        {
            new("{mock-wifi}", "Wi-Fi", "Mock Wi-Fi Adapter", true, true, true, "Mock Home", false),
        };
    }

    public async Task<IReadOnlyList<AvailableWifiNetwork>> ScanAvailableWifiNetworksAsync(CancellationToken ct = default)
    {
        await Task.Delay(1500, ct).ConfigureAwait(false);
        return new List<AvailableWifiNetwork>
        {
            new("Mock Home", 92, "WPA2-Personal", true, true, true, true),
            new("Mock Phone Hotspot", 71, "WPA2-Personal", true, true, true, true),
            new("Coffee Shop", 40, "Open", false, true, true, false),
            new("CorpNet", 65, "WPA2-Enterprise", true, false, true, true),
        };
    }

    public async Task<Fl5StaStatus?> GetDeviceStaStatusAsync(CancellationToken ct = default)
    {
        await Task.Delay(300, ct).ConfigureAwait(false);
        // Before any push the device reports no SSID and no address, Ethernet connected, and zero
        // failures.
        if (!_staPushed) return new Fl5StaStatus(null, null, EthernetConnected: true, Connecting: false, Failures: 0);
        // Example after a successful push: the first poll reports Connecting with no address, the
        // second and later report 192.168.1.77. If InternetProvisioningSucceeds is turned off
        // after the push, the && skips the increment and each poll reports not connecting with 3
        // failures.
        bool nowConnected = InternetProvisioningSucceeds && Interlocked.Increment(ref _staStatusPolls) >= 2;
        return new Fl5StaStatus(
            _staSsid,
            nowConnected ? "192.168.1.77" : null,
            true,
            !nowConnected && InternetProvisioningSucceeds,
            InternetProvisioningSucceeds ? 0 : 3);
    }

    public Task<string?> GetHostWifiSsidAsync(CancellationToken ct = default) => Task.FromResult<string?>("Mock Home");

    public async Task<bool> JoinHostToWifiAsync(string ssid, string password, CancellationToken ct = default)
    {
        ProgressChanged?.Invoke(this, $"Asking Windows to join “{ssid}”…");
        // Only the host-join path waits 1.2 s in a single step and raises a single message.
        await Task.Delay(1200, ct).ConfigureAwait(false);
        return InternetProvisioningSucceeds;
    }

    public Task RestoreHostWifiAsync(CancellationToken ct = default) => Task.Delay(300, ct);

    public async Task<string?> FindDeviceOnNetworkAsync(string? knownAddress, CancellationToken ct = default)
    {
        await Task.Delay(700, ct).ConfigureAwait(false);
        // Failure returns null without setting the found flag, so internet checks stay as they
        // were.
        if (!InternetProvisioningSucceeds) return null;
        _foundOnNetwork = true;
        return knownAddress is null ? "https://ralvalin5" : $"https://{knownAddress}";
    }

    // ----- Device endpoint & identity mocks -----

    public string GetDeviceBaseUrl(ConnectionMethod method) => method switch
    {
        ConnectionMethod.Wired     => "https://ralvalin5.local",
        ConnectionMethod.WiFi      => "https://ralvalin5.local",
        _                          => "https://ralvalin5.local",
    };

    /// <summary>
    /// Ignores the target, so GetDeviceBaseUrl keeps returning the same URL.
    /// </summary>
    public void SetSessionDeviceTarget(string baseUrl) { }

    public DeviceTrust Trust { get; set; }

    /// <summary>
    /// Returns whatever Trust holds, which is the enum's default until a caller sets it.
    /// </summary>
    public Task<DeviceTrust> GetDeviceTrustAsync(CancellationToken ct = default) => Task.FromResult(Trust);

    public void RestorePendingHostChanges() { }

    // Test knobs:
    public int  WiredReachableOnProbe { get; set; } = 3;   // Nth probe reports reachable
    /// <summary>
    /// Drives ProbeDevicePresentAsync and, when ReachableDevices is null, whether discovery returns
    /// a device.
    /// </summary>
    public bool DevicePresentOnNetwork { get; set; } = true;
}
