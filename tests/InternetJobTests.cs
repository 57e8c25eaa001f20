/*
 * Drives Fl5OnboardingCoordinator, after a cable connection through MockFl5ConnectionManager,
 * through the internet flows: sharing this PC's connection, joining the device to a Wi-Fi network,
 * and stopping or cancelling either one. Between steps the tests flip mock properties such as
 * InternetProvisioningSucceeds, Trust or DeviceOnline, then check which OnboardingState the
 * coordinator lands in. StalledManager wraps the mock wherever a call has to hang so that
 * cancellation can be tested in the middle of a step.
 */
using DorreRel.Core.Abstractions;
using DorreRel.Core.Connection;
using DorreRel.Core.Mock;
using DorreRel.Core.Models;
using static DorreRel.Tests.Onboarding;

namespace DorreRel.Tests;

/// <summary>Giving the connected device internet, driven through the coordinator as the app joins it.</summary>
public class InternetJobTests
{
    /// <summary>
    /// Leaves the coordinator on the scan list of Wi-Fi networks the device could join, which
    /// callers assert as InternetWifiScanState.
    /// </summary>
    private static async Task<Fl5OnboardingCoordinator> ScanForInternetWifiAsync(IFl5ConnectionManager manager)
    {
        var coordinator = await ConnectByCableAsync(manager);
        await coordinator.GetInternetAsync();
        await coordinator.ChooseWifiJoinFromChooserAsync();
        return coordinator;
    }

    [Fact]
    public async Task SharingThisPcsConnection_TurnsOnAndOff_OrSaysWhyNot()
    {
        var manager = new MockFl5ConnectionManager();
        var coordinator = await ConnectByCableAsync(manager);
        var seen = new List<OnboardingState>();
        // The handler may run off the test thread, hence the lock. It keeps transient states such
        // as InternetCheckingState that State has already moved past.
        coordinator.StateChanged += (_, state) => { lock (seen) seen.Add(state); };

        await coordinator.GetInternetAsync();
        Assert.Contains(seen, s => s is InternetCheckingState);
        Assert.IsType<InternetChooseMethodState>(coordinator.State);
        await coordinator.ChooseIcsAsync();
        Assert.Equal(InternetProvisionMethod.Ics, Assert.IsType<InternetActiveState>(coordinator.State).Provided);
        // Sharing counts as a change to revert until it is stopped.
        Assert.True(coordinator.HasChangesToRevert);
        await coordinator.StopInternetAsync();
        Assert.Null(Assert.IsType<ConnectedState>(coordinator.State).ActiveInternet);
        Assert.False(coordinator.HasChangesToRevert);

        // With provisioning failing, choosing sharing ends in the unavailable state.
        // CancelInternet clears that state before the next attempt.
        manager.InternetProvisioningSucceeds = false;
        await coordinator.GetInternetAsync();
        await coordinator.ChooseIcsAsync();
        Assert.IsType<InternetSharingUnavailableState>(coordinator.State);
        coordinator.CancelInternet();

        // With sharing blocked, GetInternetAsync goes straight to the unavailable state carrying
        // the mock's reason, without ChooseIcsAsync being called.
        manager.IcsAvailableInMock = false;
        await coordinator.GetInternetAsync();
        Assert.Equal(manager.IcsBlockedReasonInMock, Assert.IsType<InternetSharingUnavailableState>(coordinator.State).Reason);
        coordinator.CancelInternet();

        // A device that is already online skips the choice entirely, and stopping afterwards
        // leaves ConnectedState still reporting internet.
        manager.DeviceOnline = true;
        await coordinator.GetInternetAsync();
        Assert.Equal(InternetProvisionMethod.AlreadyOnline, Assert.IsType<InternetActiveState>(coordinator.State).Provided);
        await coordinator.StopInternetAsync();
        Assert.True(Assert.IsType<ConnectedState>(coordinator.State).DeviceHasInternet);
    }

    [Fact]
    public async Task WifiForm_RefusesBadEntries_AndSendsNothingUnlessTheDeviceIsTrustedAndAccepts()
    {
        var manager = new MockFl5ConnectionManager();
        var coordinator = await ScanForInternetWifiAsync(manager);
        var scan = Assert.IsType<InternetWifiScanState>(coordinator.State);
        Assert.False(scan.Scanning);

        // An unsupported network is refused, and the very same state object stays in place.
        coordinator.SelectInternetWifiNetwork(scan.Networks.Single(n => !n.Supported));
        Assert.Same(scan, coordinator.State);
        coordinator.SelectInternetWifiNetwork(scan.Networks.Single(n => n.Ssid == "Mock Home"));
        Assert.Equal("Mock Home", Assert.IsType<InternetWifiEntryState>(coordinator.State).PrefillSsid);

        // Each bad entry keeps the form up with its own message: a name of spaces only gets the
        // empty-name message, a five-character password gets the eight-character minimum, and a
        // name containing '*' gets whatever the validator returns.
        foreach (var (ssid, password, error) in new[]
        {
            ("  ", "password1", "Enter the Wi-Fi network name."),
            ("Mock Home", "short", "Wi-Fi passwords are at least 8 characters."),
            ("Mock*Home", "password1", WifiNameValidator.Validate("Mock*Home")),
        })
        {
            await coordinator.SubmitInternetWifiAsync(ssid, password);
            Assert.Equal(error, Assert.IsType<InternetWifiEntryState>(coordinator.State).ErrorMessage);
        }

        // An unverified device gets nothing sent and a "wasn't sent" message. A trusted device
        // that refuses gets "didn't accept" instead.
        manager.Trust = DeviceTrust.Unverified;
        await coordinator.SubmitInternetWifiAsync("Mock Home", "password1");
        Assert.Contains("wasn't sent", Assert.IsType<InternetWifiEntryState>(coordinator.State).ErrorMessage);

        manager.Trust = DeviceTrust.Direct;
        manager.InternetProvisioningSucceeds = false;
        await coordinator.SubmitInternetWifiAsync("Mock Home", "password1");
        Assert.Contains("didn't accept", Assert.IsType<InternetWifiEntryState>(coordinator.State).ErrorMessage);

        manager.InternetProvisioningSucceeds = true;
        // Manual entry with provisioning working ends on InternetWifiEnableState for the name that
        // was typed.
        coordinator.EnterInternetWifiManually();
        await coordinator.SubmitInternetWifiAsync("Phone Hotspot", "password1");
        Assert.Equal("Phone Hotspot", Assert.IsType<InternetWifiEnableState>(coordinator.State).Ssid);
    }

    [Fact]
    public async Task WifiJoin_EndsActiveAfterUnplugging_AndStoppingLeavesTheNetwork()
    {
        var coordinator = await ScanForInternetWifiAsync(new MockFl5ConnectionManager());
        coordinator.SelectInternetWifiNetwork(Assert.IsType<InternetWifiScanState>(coordinator.State).Networks.Single(n => n.Ssid == "Mock Home"));

        await coordinator.SubmitInternetWifiAsync("Mock Home", "password1");
        // Before the join completes, the user is asked to unplug the cable.
        Assert.Equal("Mock Home", Assert.IsType<InternetUnplugEthernetState>(coordinator.State).Ssid);

        await coordinator.EthernetUnpluggedAsync();
        var active = Assert.IsType<InternetActiveState>(coordinator.State);
        // The active state then records StaJoin as how internet was provided and ExistingNetwork
        // as the connection method.
        Assert.Equal((InternetProvisionMethod.StaJoin, ConnectionMethod.ExistingNetwork), (active.Provided, active.Method));
        Assert.Contains("“Mock Home”", active.Summary);

        await coordinator.StopInternetAsync();
        // Stopping a Wi-Fi join ends in DisconnectedState rather than going back to
        // ConnectedState.
        Assert.Contains("left the Wi-Fi network", Assert.IsType<DisconnectedState>(coordinator.State).Message);

        // Cancelling while the device's network is read on its new network keeps the connection screen.
        var stalled = await ScanForInternetWifiAsync(StalledManager.Create(new MockFl5ConnectionManager(), "GetDeviceNetworkAsync"));
        stalled.SelectInternetWifiNetwork(Assert.IsType<InternetWifiScanState>(stalled.State).Networks.Single(n => n.Ssid == "Mock Home"));
        await stalled.SubmitInternetWifiAsync("Mock Home", "password1");
        // Not awaited, because the network read after unplugging hangs until it is cancelled.
        var following = stalled.EthernetUnpluggedAsync();
        await WaitForAsync<InternetIcsWorkingState>(stalled, s => s.Detail?.StartsWith("Found the Ralvalin5") == true);
        // Gives the stalled read time to be under way before CancelInternet is called.
        await Task.Delay(2500);
        stalled.CancelInternet();
        await following;
        Assert.IsType<ConnectedState>(stalled.State);

        // Cancelling while internet access is turned off still leaves the network.
        await stalled.GetInternetAsync();
        // The stop is cancelled straight away, yet the coordinator still ends in
        // DisconnectedState, as a completed stop does.
        var stopping = stalled.StopInternetAsync();
        stalled.CancelInternet();
        await stopping;
        Assert.IsType<DisconnectedState>(stalled.State);
    }
}
