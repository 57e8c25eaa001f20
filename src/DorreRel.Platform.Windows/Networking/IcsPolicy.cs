/*
 * Decides whether Internet Connection Sharing may be turned on by running four checks in a fixed
 * order and returning the first one that fails as a user-facing reason, or an allowed result with
 * a null reason when none fail. Three checks read registry values and the last checks whether the
 * process runs as a member of the built-in Administrators role. Any exception thrown during the
 * checks becomes a not-allowed result with a generic message, so callers get a result instead of
 * an exception.
 */
using System.Security.Principal;
using DorreRel.Core.Abstractions;
using Microsoft.Win32;

namespace DorreRel.Platform.Windows.Networking;

public sealed record IcsPolicyResult(bool Allowed, string? Reason);

public static class IcsPolicy
{
    public static IcsPolicyResult Evaluate()
    {
        try
        {
            // Order decides which message the user sees: a machine that is both policy-blocked and
            // not elevated reports the policy reason, because each check returns before the next
            // runs.
            if (IsBlockedByGroupPolicy(out var scope))
                return new IcsPolicyResult(false,
                    $"Internet sharing is turned off by your organization's policy ({scope}). "
                  + "Ask IT, or use the Wi-Fi option to give the Ralvalin5 internet instead.");

            if (IsSharedAccessServiceDisabled())
                return new IcsPolicyResult(false,
                    "The Windows Internet Connection Sharing service is disabled on this PC. "
                  + "Enable it, or use the Wi-Fi option instead.");

            if (IsRebootPersistenceEnabled())
                return new IcsPolicyResult(false,
                    "This PC is set to keep internet sharing on across restarts, so the app "
                  + "won't turn it on (it couldn't guarantee turning it back off). "
                  + "Use the Wi-Fi option instead.");

            if (!IsElevated())
                return new IcsPolicyResult(false,
                    "Internet sharing needs administrator rights. Restart the app as administrator, "
                  + "or use the Wi-Fi option instead.");

            return new IcsPolicyResult(true, null);
        }
        catch
        {
            return new IcsPolicyResult(false, "Internet sharing isn't available on this PC. Use the Wi-Fi option instead.");
        }
    }

    private const string PolicyKeyPath = @"SOFTWARE\Policies\Microsoft\Windows\Network Connections";
    private const string PolicyValueName = "NC_ShowSharedAccessUI";

    private static bool IsBlockedByGroupPolicy(out string scope)
    {
        // Machine-wide policy is checked before per-user policy, so when both block, the reported
        // scope is "device policy".
        foreach (var (hive, name) in new (RegistryKey Hive, string Scope)[]
        {
            (Registry.LocalMachine, "device policy"),
            (Registry.CurrentUser, "user policy"),
        })
        {
            using var key = hive.OpenSubKey(PolicyKeyPath);
            // Only a DWORD value of exactly 0 blocks; a missing key, a missing value, a
            // non-integer value or any other number lets the loop continue.
            if (key?.GetValue(PolicyValueName) is int value && value == 0)
            {
                scope = name;
                return true;
            }
        }

        scope = string.Empty;
        return false;
    }

    private static bool IsSharedAccessServiceDisabled()
    {
        using var key = Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Services\SharedAccess");

        return key?.GetValue("Start") is int start && start == 4; // 4 = disabled
    }

    private static bool IsRebootPersistenceEnabled()
    {
        using var key = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\SharedAccess");

        // Any nonzero DWORD counts as enabled; if the key or value is missing, or the value isn't
        // an integer, this reports false.
        return key?.GetValue("EnableRebootPersistConnection") is int value && value != 0;
    }

    private static bool IsElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);

        // Checks membership in the Administrators role for the current process token.
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }
}
