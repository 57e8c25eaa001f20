/*
 * Declares how the Sw5 SoftAP SSID, password and BSSID are loaded, saved and cleared.
 */
namespace DorreRel.Core.Abstractions;

public interface IFl5CredentialStore
{
    Fl5Credentials Load();
    void Save(string? ssid, string? password, string? bssid);
    void Clear();
}
