using DorreRel.Core.Abstractions;
using DorreRel.Core.Connection;
using DorreRel.Core.Mock;
using DorreRel.Core.Models;

namespace DorreRel.Tests;

/// <summary>Builds the coordinator as AppServices.CreateCoordinator does in mock mode, and waits on its state.</summary>
internal static class Onboarding
{
    /// <summary>
    /// Without a store, each coordinator gets its own empty one.
    /// </summary>
    public static Fl5OnboardingCoordinator Create(IFl5ConnectionManager manager, InMemoryCredentialStore? store = null) =>
        new(manager, store ?? new InMemoryCredentialStore());

    /// <summary>Polls <see cref="Fl5OnboardingCoordinator.State"/> until it is a <typeparamref name="T"/> that matches.</summary>
    public static async Task<T> WaitForAsync<T>(Fl5OnboardingCoordinator coordinator, Func<T, bool>? match = null, int seconds = 40)
        where T : OnboardingState
    {
        // Polls every 50 ms, 40 s by default. A timeout names the state actually reached.
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            if (coordinator.State is T state && (match is null || match(state))) return state;
            await Task.Delay(50);
        }
        throw new TimeoutException($"Still {coordinator.State} instead of {typeof(T).Name}.");
    }

    /// <summary>Detection, the found device, then its direct-Ethernet interface.</summary>
    public static async Task<Fl5OnboardingCoordinator> ConnectByCableAsync(IFl5ConnectionManager manager)
    {
        var coordinator = Create(manager);
        await coordinator.StartAsync();
        // Routes[0] is the device found on the network; the chooser lists it before the access
        // point.
        await coordinator.SelectRouteAsync(Assert.IsType<DeviceSelectionState>(coordinator.State).Routes[0]);
        var interfaces = Assert.IsType<InterfaceSelectionState>(coordinator.State).Interfaces;
        // Single throws unless exactly one direct-Ethernet interface is offered.
        await coordinator.ConnectViaInterfaceAsync(interfaces.Single(i => i.Kind == Fl5InterfaceKind.DirectEthernet));
        return coordinator;
    }
}
