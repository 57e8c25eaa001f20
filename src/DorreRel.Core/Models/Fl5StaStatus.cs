namespace DorreRel.Core.Models;

/// <summary>The Ralvalin5's Wi-Fi station status: the Fl5's own current Wi-Fi address, present
/// only once it's joined a network.</summary>
public sealed record Fl5StaStatus(
    /// <summary>The SSID reported with the status, if included (otherwise empty).</summary>
    string Ssid,
    /// <summary>The Fl5's own current Wi-Fi IP address, when known -- empty/whitespace means
    /// "not joined".</summary>
    string WifiAddress,
    /// <summary>Whether the Fl5's Ethernet link is connected.</summary>
    bool EthernetConnected,
    /// <summary>Whether a Wi-Fi join is still in progress on the Fl5.</summary>
    bool Connecting,
    /// <summary>The Fl5's current consecutive failure count.</summary>
    int Failures)
{
    /// <summary>True iff the Fl5 is currently joined to a Wi-Fi network -- i.e. has a Wi-Fi address.</summary>
    public bool Joined => !string.IsNullOrWhiteSpace(WifiAddress);
}
