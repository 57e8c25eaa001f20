namespace DorreRel.Core.Models;

public sealed record DetectionResult(bool WiredFound, bool WifiFound, IReadOnlyList<WifiNetwork> WifiNetworks)
{
    /// <summary>True when the FL5 was visible over neither cable nor Wi-Fi.</summary>
    public bool NoneFound => !WiredFound && !WifiFound;
    /// <summary>
    /// Together with NoneFound these four flags are mutually exclusive; exactly one is true.
    /// </summary>
    public bool BothFound => WiredFound && WifiFound;
    public bool WiredOnly => WiredFound && !WifiFound;
    public bool WifiOnly => WifiFound && !WiredFound;
}
