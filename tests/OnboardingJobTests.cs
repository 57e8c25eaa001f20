using DorreRel.Core.Connection;
using DorreRel.Core.Mock;
using DorreRel.Core.Models;

namespace DorreRel.Tests;

/// <summary>The wizard's jobs, driven through the coordinator as AppServices builds it in mock mode.</summary>
public class OnboardingJobTests
{
    private static Fl5OnboardingCoordinator Create(MockFl5ConnectionManager manager, InMemoryCredentialStore? store = null) =>
        new(manager, store ?? new InMemoryCredentialStore());

    [Fact]
    public async Task Detection_ShowsTheChooserWithTheDeviceAndItsAccessPoint()
    {
        var coordinator = Create(new MockFl5ConnectionManager());

        await coordinator.StartAsync();

        var chooser = Assert.IsType<DeviceSelectionState>(coordinator.State);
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
    }
}
