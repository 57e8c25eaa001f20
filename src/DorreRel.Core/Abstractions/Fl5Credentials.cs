namespace DorreRel.Core.Abstractions;

/// <summary>Sw5's SoftAP WPA2 passphrase + SSID, persisted between runs.</summary>
public sealed record Fl5Credentials(string? Ssid, string? Password, string? Bssid);
