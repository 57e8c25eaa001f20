namespace DorreRel.Core.Models;

/// <summary>The Wi-Fi AP state the helper forces for a hotspot-setup run, remembered so it can be put
/// back afterwards.</summary>
public sealed record Fl5ApBootstrap(
    string ConfiguredSsid,
    string ConfiguredPassword,
    bool OriginalEnableAp,
    bool OriginalEnableSsid);
