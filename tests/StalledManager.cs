/*
 * Builds an IFl5ConnectionManager through DispatchProxy that forwards every call to the given mock
 * by reflection, except methods whose names were listed. Those return a Task that finishes only
 * when the call's CancellationToken is cancelled, and it ends as cancelled.
 */
using System.Reflection;
using DorreRel.Core.Abstractions;
using DorreRel.Core.Mock;

namespace DorreRel.Tests;

/// <summary>
/// Test helper: the simulated device, except that the named manager calls never answer and end
/// only when their cancellation token is cancelled.
/// </summary>
public class StalledManager : DispatchProxy
{
    private MockFl5ConnectionManager _device = null!;
    private string[] _stalled = null!;

    public static IFl5ConnectionManager Create(MockFl5ConnectionManager device, params string[] stalled)
    {
        // DispatchProxy constructs the instance itself, so the mock and the method names are
        // assigned to it after creation.
        var manager = Create<IFl5ConnectionManager, StalledManager>();
        ((StalledManager)(object)manager)._device = device;
        ((StalledManager)(object)manager)._stalled = stalled;
        return manager;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        if (!_stalled.Contains(method!.Name)) return method.Invoke(_device, args);
        // A stalled method needs exactly one CancellationToken argument and a Task<T> result. T is
        // taken from the return type to build NeverAnswerAsync<T>.
        var ct = args!.OfType<CancellationToken>().Single();
        return typeof(StalledManager).GetMethod(nameof(NeverAnswerAsync), BindingFlags.NonPublic | BindingFlags.Static)!
            .MakeGenericMethod(method.ReturnType.GetGenericArguments()).Invoke(null, new object[] { ct });
    }

    private static async Task<T> NeverAnswerAsync<T>(CancellationToken ct)
    {
        await Task.Delay(Timeout.Infinite, ct);
        return default!;
    }
}
