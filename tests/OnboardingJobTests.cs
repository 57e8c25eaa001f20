/*
 * Drives Fl5OnboardingCoordinator through detection and connection against
 * MockFl5ConnectionManager, using the shared Onboarding helpers to build it and to poll its State.
 * Each test sets mock properties such as ScannedNetworks, DevicePresentOnNetwork, WifiJoinSucceeds
 * or WiredReachableOnProbe. It then calls coordinator methods in the order the screens allow and
 * asserts the resulting OnboardingState, plus the contents of InMemoryCredentialStore where
 * credentials matter. StalledManager stands in wherever a call must hang, so that timeouts and
 * going back can be checked.
 */
using DorreRel.Core.Connection;
using DorreRel.Core.Mock;
using DorreRel.Core.Models;
using static DorreRel.Tests.Onboarding;

namespace DorreRel.Tests;

/// <summary>Finding and connecting to the device, driven through the coordinator as the app joins it.</summary>
public class OnboardingJobTests
{
    /// <summary>
    /// Passes true as its last argument, unlike the open access point built in the press-and-hold
    /// test, which passes false.
    /// </summary>
    private static readonly WifiNetwork SecuredAp = new("Ralvalin5", "aa:bb:cc:dd:ee:01", 78, true);

    [Fact]
    public async Task Detection_ShowsTheChooserWithTheDeviceAndItsAccessPoint()
    {
        var coordinator = Create(new MockFl5ConnectionManager());

        await coordinator.StartAsync();

        var chooser = Assert.IsType<DeviceSelectionState>(coordinator.State);
        // There must be exactly two routes, in this order: the device found on the network with
        // both of its interfaces, then the access point from the scan.
        Assert.Collection(chooser.Routes,
            device =>
            {
                Assert.Equal(RouteKind.Network, device.Kind);
                Assert.Equal(2, device.Interfaces!.Count);
            },
            accessPoint =>
            {
                Assert.Equal(RouteKind.SoftAp, accessPoint.Kind);
                Assert.Equal("Ralvalin5", accessPoint.Ssid);
            });

        // A discovery that outlasts the detection budget leaves what the scan found to choose from.
        var slow = Create(StalledManager.Create(new MockFl5ConnectionManager(), "DiscoverReachableDevicesAsync"));
        await slow.StartAsync();
        // With discovery stalled, StartAsync still returns, and only the scanned access point is
        // offered.
        Assert.Equal(RouteKind.SoftAp, Assert.IsType<DeviceSelectionState>(slow.State).Routes.Single().Kind);
    }

    [Fact]
    public async Task FoundDevice_InterfaceChoiceThenDirectCable_ConnectsByCable()
    {
        var manager = new MockFl5ConnectionManager();

        var coordinator = await ConnectByCableAsync(manager);

        var connected = Assert.IsType<ConnectedState>(coordinator.State);
        Assert.Equal(ConnectionMethod.Wired, connected.Method);
        // The connected screen carries the same device network that the mock reports.
        Assert.Equal(await manager.GetDeviceNetworkAsync(), connected.DeviceNetwork);

        // Going back to the chooser while the device is still being read keeps the chooser.
        var stalled = Create(StalledManager.Create(new MockFl5ConnectionManager(), "GetDeviceNetworkAsync"));
        await stalled.StartAsync();
        await stalled.SelectRouteAsync(Assert.IsType<DeviceSelectionState>(stalled.State).Routes[0]);
        // Not awaited, so BackToChooser runs while the stalled network read is pending; the
        // stalled call ends only when its cancellation token is cancelled.
        var connecting = stalled.ConnectViaInterfaceAsync(Assert.IsType<InterfaceSelectionState>(stalled.State).Interfaces[0]);
        stalled.BackToChooser();
        await connecting;
        // Once the abandoned connect finishes, it must not replace the chooser.
        Assert.IsType<DeviceSelectionState>(stalled.State);
    }

    [Fact]
    public async Task OpenAccessPoint_IsConfiguredAndRejoinedSecured_AndALaterStartUsesTheSavedPassword()
    {
        var manager = new MockFl5ConnectionManager();
        var store = new InMemoryCredentialStore();
        var coordinator = Create(manager, store);
        await coordinator.StartAsync();
        var accessPoint = Assert.IsType<DeviceSelectionState>(coordinator.State).Routes.Single(r => r.Kind == RouteKind.SoftAp);

        // Joining the open access point ends connected over Wi-Fi, stores the pair ("Ralvalin5",
        // "ralvalin5") and counts as a change to revert.
        await coordinator.SelectRouteAsync(accessPoint);

        Assert.Equal(ConnectionMethod.WiFi, Assert.IsType<ConnectedState>(coordinator.State).Method);
        var saved = store.Load()!;
        Assert.Equal(("Ralvalin5", "ralvalin5"), (saved.Ssid, saved.Password));
        Assert.True(coordinator.HasChangesToRevert);

        // The access point now broadcasts secured: only the saved password gets in.
        manager.ScannedNetworks = new[] { SecuredAp };
        var later = Create(manager, store);
        await later.StartAsync();
        await later.SelectRouteAsync(Assert.IsType<DeviceSelectionState>(later.State).Routes.Single(r => r.Kind == RouteKind.SoftAp));
        Assert.Equal(ConnectionMethod.WiFi, Assert.IsType<ConnectedState>(later.State).Method);
    }

    [Fact]
    public async Task SecuredAccessPointWithoutSavedPassword_AsksForIt()
    {
        var manager = new MockFl5ConnectionManager { ScannedNetworks = new[] { SecuredAp } };
        var store = new InMemoryCredentialStore();
        var coordinator = Create(manager, store);
        // Joins by SSID without calling StartAsync. With no saved password, the first prompt shows
        // no error.
        await coordinator.JoinWifiAsync("Ralvalin5");
        Assert.Null(Assert.IsType<PasswordEntryState>(coordinator.State).ErrorMessage);

        manager.WifiJoinSucceeds = false;
        // A failed join shows an error and keeps the typed password in the field.
        await coordinator.SubmitPasswordAsync("wrong-password");
        var retry = Assert.IsType<PasswordEntryState>(coordinator.State);
        Assert.NotNull(retry.ErrorMessage);
        Assert.Equal("wrong-password", retry.PrefillPassword);

        manager.WifiJoinSucceeds = true;
        await coordinator.SubmitPasswordAsync("right-password");
        Assert.IsType<ConnectedState>(coordinator.State);
        // Only the password that worked is saved.
        Assert.Equal("right-password", store.Load()!.Password);

        // Create gives this coordinator a new, empty store, so it has to ask for the password
        // again.
        var unknown = Create(manager);
        await unknown.JoinWifiAsync("Ralvalin5");
        Assert.IsType<PasswordEntryState>(unknown.State);
        // Not awaited, because the press-and-hold screen keeps waiting; BackToChooser then ends
        // it.
        _ = unknown.DontKnowPasswordAsync();
        var hold = await WaitForAsync<WifiJoinState>(unknown);
        Assert.True(hold.ShowPressAndHold);
        unknown.BackToChooser();
    }

    [Fact]
    public async Task NothingFound_ShowsPressAndHold_ThenConnectsOnceTheOpenAccessPointAppears()
    {
        var manager = new MockFl5ConnectionManager { DevicePresentOnNetwork = false, ScannedNetworks = Array.Empty<WifiNetwork>() };
        var coordinator = Create(manager);

        // Not awaited: with nothing found, StartAsync keeps looking, so the test waits on State
        // instead.
        _ = coordinator.StartAsync();
        var hold = await WaitForAsync<WifiJoinState>(coordinator);
        Assert.True(hold.ShowPressAndHold);

        // Once an open access point appears in the scan, the running coordinator connects on its
        // own.
        manager.ScannedNetworks = new[] { new WifiNetwork("Ralvalin5", "aa:bb:cc:dd:ee:01", 78, false) };
        var connected = await WaitForAsync<ConnectedState>(coordinator);
        Assert.Equal(ConnectionMethod.WiFi, connected.Method);
    }

    [Fact]
    public async Task CablePath_RetriesUntilConnected_AndDisconnectRevertsTheSnapshot()
    {
        // In this run the first continue and the first retry both fall back to the reset screen,
        // and the second retry connects. Each retry passes back the AttemptCount it was shown.
        var coordinator = Create(new MockFl5ConnectionManager { WiredReachableOnProbe = 3 });
        await coordinator.StartAsync();

        coordinator.ChooseWired();
        Assert.IsType<WiredInstructionsState>(coordinator.State);
        await coordinator.ContinueWiredAsync();
        var reset = Assert.IsType<WiredResetInstructionsState>(coordinator.State);
        Assert.Equal(1, reset.AttemptCount);
        await coordinator.RetryWiredAsync(reset.AttemptCount);
        reset = Assert.IsType<WiredResetInstructionsState>(coordinator.State);
        Assert.NotNull(reset.Message);
        await coordinator.RetryWiredAsync(reset.AttemptCount);

        Assert.Equal(ConnectionMethod.Wired, Assert.IsType<ConnectedState>(coordinator.State).Method);
        Assert.True(coordinator.HasChangesToRevert);

        // Disconnecting reverts the changes, so nothing is left to revert afterwards.
        await coordinator.DisconnectAsync();
        Assert.IsType<DisconnectedState>(coordinator.State);
        Assert.False(coordinator.HasChangesToRevert);
    }

    [Fact]
    public async Task ConnectionInfo_IsReadAgainOnlyOnTheConnectedScreen()
    {
        var manager = new MockFl5ConnectionManager();
        // A coordinator that has not connected returns null.
        Assert.Null(await Create(manager).RefreshConnectionInfoAsync());

        var coordinator = await ConnectByCableAsync(manager);
        // DeviceOnline is set after connecting, so Internet being true shows the info is read
        // again rather than kept from the connect.
        manager.DeviceOnline = true;

        var info = await coordinator.RefreshConnectionInfoAsync();
        Assert.NotNull(info);
        Assert.Equal(ConnectionMethod.Wired, info.Method);
        Assert.Equal(await manager.GetDeviceNetworkAsync(), info.DeviceNetwork);
        Assert.True(info.Internet);
    }
}
