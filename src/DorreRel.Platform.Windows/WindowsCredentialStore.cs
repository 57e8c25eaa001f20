/*
 * Keeps one credential set (an SSID, a password and an optional BSSID) in a single file under the
 * user's local application data. Save serializes it to JSON, encrypts it with Windows DPAPI for
 * the current user plus fixed entropy, and overwrites the file. Load reverses those steps and
 * Clear deletes the file. Every operation swallows errors, so callers see a missing credential or
 * a silent no-op instead of an exception.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DorreRel.Core.Abstractions;

namespace DorreRel.Platform.Windows;

/// <summary>
/// Network credentials, DPAPI-encrypted for the current user under the local
/// application data folder. The plaintext password never touches disk.
/// </summary>
public sealed class WindowsCredentialStore : IFl5CredentialStore
{
    private readonly string _path;
    /// <summary>
    /// Unprotect needs the same entropy bytes as Protect, so changing this value makes every
    /// existing file unreadable and Load returns null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DorreRel.creds.v1");

    public WindowsCredentialStore()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DorreRel");
        // Only the path is computed here; the folder is created later by Save.
        _path = Path.Combine(dir, "creds.dat");
    }

    public Fl5Credentials? Load()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            var blob = ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy,
                                               DataProtectionScope.CurrentUser);
            var dto = JsonSerializer.Deserialize<CredentialsDto>(blob);
            // An empty SSID or a missing password counts as no credential, while a null BSSID is
            // accepted.
            if (dto?.Ssid is { Length: > 0 } && dto.Password is not null)
                return new Fl5Credentials(dto.Ssid, dto.Password, dto.Bssid);
        }
        catch
        {
            // Corrupt or undecryptable (different user profile) — treat as absent.
        }
        return null;
    }

    public void Save(string ssid, string password, string? bssid)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var json = JsonSerializer.SerializeToUtf8Bytes(
                new CredentialsDto { Ssid = ssid, Password = password, Bssid = bssid });
            var blob = ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser);
            // Overwrites any earlier save, so only one credential set is ever kept.
            File.WriteAllBytes(_path, blob);
        }
        catch
        {
            // Persistence is best-effort.
        }
    }

    public void Clear()
    {
        try { if (File.Exists(_path)) File.Delete(_path); }
        catch { }
    }

    private sealed class CredentialsDto
    {
        public string? Ssid { get; set; }
        public string? Password { get; set; }
        public string? Bssid { get; set; }
    }
}
