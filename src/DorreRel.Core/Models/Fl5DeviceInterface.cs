namespace DorreRel.Core.Models;

/// <summary>One way the FL5 answers on the network and where that interface's app server replies.</summary>
public sealed record Fl5DeviceInterface(
    Fl5InterfaceKind Kind,
    string BaseUrl,
    string Address,
    string? Ssid,
    string? Label,
    bool Networked);
