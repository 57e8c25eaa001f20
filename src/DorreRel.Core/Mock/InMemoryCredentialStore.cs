using DorreRel.Core.Abstractions;

namespace DorreRel.Core.Mock;

/// <summary>In-memory `IFl5CredentialStore` double (no file, no encryption) -- holds the remembered credentials
/// only for the lifetime of the instance.</summary>
public sealed class InMemoryCredentialStore : IFl5CredentialStore
{
    /// <summary>
    /// Null until Save is called and again after Clear; each Save replaces the whole value, so only
    /// the last credentials are kept.
    /// </summary>
    private Fl5Credentials? _creds;

    /// <inheritdoc/>
    public Fl5Credentials? Load() => _creds;

    /// <inheritdoc/>
    public void Save(string ssid, string password, string bssid) => _creds = new Fl5Credentials(ssid, password, bssid);

    /// <inheritdoc/>
    public void Clear() => _creds = null;
}
