using System.Linq;
using System.Text;

namespace DorreRel.Core.Models;

/// <summary>Validates a Wi-Fi network name (SSID): it must be non-empty and at most 32 UTF-8 bytes, `"` and `*`
/// aren't supported, and control characters (newlines/etc.) are invalid for any Wi-Fi network name.</summary>
public static class WifiNameValidator
{
    /// <summary>A Wi-Fi network's own maximum name (SSID) length, 32 bytes (UTF-8).</summary>
    public const int MaxSsidBytes = 32;

    /// <summary>Null iff `name` is valid as-is; otherwise a user-presentable reason.</summary>
    public static string? Validate(string name)
    {
        // Also catches null, so the checks below never see null; a whitespace-only name passes
        // every check.
        if (string.IsNullOrEmpty(name))
            return "The Wi-Fi network name is empty.";

        // Counts UTF-8 bytes rather than chars: each "é" takes 2 bytes, so 16 of them already fill
        // the 32-byte limit.
        if (Encoding.UTF8.GetByteCount(name) > MaxSsidBytes)
            return $"The Wi-Fi network name is too long (Wi-Fi names are at most {MaxSsidBytes} bytes).";

        if (name.Contains('"'))
            return "Wi-Fi network names containing a double quote (\") aren't supported.";

        if (name.Contains('*'))
            return "Wi-Fi network names containing an asterisk (*) aren't supported.";

        if (name.Any(char.IsControl))
            return "The Wi-Fi network name contains invalid characters.";

        return null;
    }

    /// <summary>True iff `Validate` returns null.</summary>
    public static bool IsValid(string name) => Validate(name) is null;
}
