namespace DorreRel.Core.Models;

/// <summary>
/// The connection method chosen by the user.
/// </summary>
public enum ConnectionMethod
{
    /// <summary>
    /// Values are implicit (Wired 0, WiFi 1), so reordering renumbers members.
    /// </summary>
    Wired,
    WiFi,

    /// <summary>The user's phone is already on the device's uplink network.</summary>
    ExistingNetwork,
}
