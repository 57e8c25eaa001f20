namespace DorreRel.Core.Models;

/// <summary>The three live interface outcomes.</summary>
public enum Fl5InterfaceKind { DirectEthernet, NetworkedEthernet, Wifi }
