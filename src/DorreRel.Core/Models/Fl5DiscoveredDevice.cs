namespace DorreRel.Core.Models;

/// <summary>A device the helper found on the network (by its FL5 device id), with every way it answers
/// and where each interface's app server replies.</summary>
public sealed record Fl5DiscoveredDevice(
    string Id,
    IReadOnlyList<Fl5DeviceInterface> Interfaces);
