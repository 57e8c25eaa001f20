namespace DorreRel.Core.Models;

/// <summary>route a Wired uplink stands on</summary>
public enum RouteKind { Direct, Network, SoftAp }
