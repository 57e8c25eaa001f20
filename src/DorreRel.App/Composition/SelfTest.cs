/*
 * Runs a fixed sequence of diagnostic probes against the connection manager, appends one tagged
 * line per step to a single report, and turns the PASS/FAIL checks into an exit code. Only
 * PASS/FAIL steps feed the shared ok flag; INFO steps (wired state, AP scan, mDNS, trust) are
 * recorded but never change the result. An exception from any probe ends the sequence at that
 * point and marks the run failed. The finished report is written to a temp file, printed to the
 * console and, in an interactive session without redirected output, shown in a message box.
 */
using System.Linq;
using System.Net.Sockets;
using System.Text;
using DorreRel.Core.Abstractions;
using DorreRel.Core.Models;
using DorreRel.Platform.Windows;

namespace DorreRel.App.Composition;

/// <summary>
/// Hidden --selftest mode (no process-level stdout capture under WPF, so this
/// shows a MessageBox AND writes a report file). Run from an elevated terminal:
///   DorreRel.App.exe --selftest
/// Exercises the real-device path: presence, wired state, reachability, snapshot,
/// the FL5 AP scanner (expected 0 while the device AP is off), mDNS, device trust
/// and the Wi-Fi name validator.
/// </summary>
public static class SelfTest
{
    /// <summary>
    /// Returns 0 only when every PASS/FAIL check passed and no exception occurred, otherwise 1.
    /// </summary>
    public static async Task<int> RunAsync(IFl5ConnectionManager manager)
    {
        var report = new StringBuilder();
        var ok = true;
        // Every step appends through this helper, so the report keeps the order in which the
        // probes ran.
        void P(string s) => report.AppendLine(s);

        P("Ralvalin 5 Setup — real device self-test");
        P($"Manager: {manager.GetType().Name} (IsMock={manager.IsMock})");
        P(new string('-', 52));

        try
        {
            var present = await manager.ProbeDevicePresentAsync().ConfigureAwait(false);
            P($"[{(present ? "PASS" : "FAIL")}] ProbeDevicePresentAsync -> {present} (device reachable as a real FL5, any medium)");
            // The &= keeps ok false once any check fails; a later passing check cannot restore it.
            ok &= present;

            var wired = await manager.ProbeWiredAsync().ConfigureAwait(false);
            P($"[INFO] ProbeWiredAsync -> {wired} " +
              (wired ? "(wired eth0 present)" : "(no wired eth0 — expected when the device is on Wi-Fi/shared LAN)"));

            // The wired base URL is used for reachability and as the first trust target even when
            // ProbeWiredAsync returned false.
            var baseUrl = manager.GetDeviceBaseUrl(ConnectionMethod.Wired);
            var reachable = await manager.ProbeDeviceReachableAsync(baseUrl).ConfigureAwait(false);
            P($"[{(reachable ? "PASS" : "FAIL")}] ProbeDeviceReachableAsync({baseUrl}) -> {reachable}");
            ok &= reachable;

            var snap = await manager.SnapshotWiredConfigAsync().ConfigureAwait(false);
            // A null snapshot counts as a failure rather than an informational result.
            if (snap is null)
            {
                P("[FAIL] SnapshotWiredConfigAsync -> null");
                ok = false;
            }
            else
            {
                P($"[PASS] SnapshotWiredConfigAsync -> Hostname={snap.Hostname}, " +
                  $"DhcpEnabled={snap.DhcpEnabled}, EnableAp={snap.EnableAp}, EnableSsid={snap.EnableSsid}");
                P($"       RawIpConfig={FormatIpConfig(snap.RawIpConfig)}");
            }

            var aps = await manager.ScanForFl5ApAsync().ConfigureAwait(false);
            P($"[INFO] ScanForFl5ApAsync -> {aps.Count} FL5 AP(s) " +
              (aps.Count == 0 ? "(expected 0 when device AP is off)" : string.Join(", ", aps.Select(n => n.Ssid))));

            // mDNS diagnostic (informational — prints whether the FL5 answers the
            // .local name on this PC).
            var mdns = await MdnsResolver.ResolveAsync("ralvalin5.local", TimeSpan.FromSeconds(2)).ConfigureAwait(false);
            P($"[INFO] mDNS ralvalin5.local -> {(mdns.Count == 0 ? "(none)" : string.Join(", ", mdns))}");

            // Device-trust resolution for the base URL, the bare host name, each
            // resolved IPv4 and any targets from FL5_SELFTEST_TRUST_TARGETS (";"-separated).
            foreach (var target in new[] { baseUrl, "https://ralvalin5" }
                .Concat(mdns.Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                    .Select(a => $"https://{a}"))
                .Concat((Environment.GetEnvironmentVariable("FL5_SELFTEST_TRUST_TARGETS") ?? "")
                    .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                .Distinct())
            {
                // Each target is set as the session target before its trust query, so every result
                // belongs to the target printed beside it.
                manager.SetSessionDeviceTarget(target);
                var trust = await manager.GetDeviceTrustAsync().ConfigureAwait(false);
                P($"[INFO] GetDeviceTrustAsync({target}) -> {trust}");
            }
            // Clears the session target so the last loop value does not stay set on the manager
            // after the test.
            manager.SetSessionDeviceTarget(null);

            // WifiNameValidator: names that exceed 32 bytes, contain a reserved char,
            // or contain a control char are rejected.
            foreach (var name in new[] { "TestNet", "Ralvalin5", "bad\"quote", "star*", "ctl\x01", new string('x', 33) })
            {
                var err = WifiNameValidator.Validate(name);
                // Only "TestNet" and "Ralvalin5" must validate with a null error; every other
                // sample must produce an error, e.g. 33 'x' characters is one byte over the
                // 32-byte limit.
                var expectPass = name is "TestNet" or "Ralvalin5" ? err is null : err is not null;
                ok &= expectPass;
                // The Replace shows the control character as the text \x01 so the report line
                // stays readable.
                P($"[{(expectPass ? "PASS" : "FAIL")}] WifiNameValidator(\"{name.Replace("\x01", "\\x01")}\") -> {err ?? "valid"}");
            }
        }
        catch (Exception ex)
        {
            // Reached on the first thrown probe; the steps after it do not run and are missing
            // from the report.
            P("[FAIL] Exception: " + ex.GetType().Name + ": " + ex.Message);
            ok = false;
        }

        P(new string('-', 52));
        P(ok ? "RESULT: PASS — real device path is functional." : "RESULT: FAIL — see lines above.");

        // Captured before the file write, so if writing fails the console and dialog still get the
        // report, just without the path note.
        var text = report.ToString();
        try
        {
            var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "fl5-helper-selftest.txt");
            System.IO.File.WriteAllText(path, text);
            P("(report written to " + path + ")");
            // Re-read so the line naming the report file also appears in the console output and
            // the dialog.
            text = report.ToString();
        }
        catch { }

        Console.WriteLine(text);
        // The dialog is skipped when output is redirected, so a piped or scripted run does not
        // block on a modal box.
        if (Environment.UserInteractive && !HasConsoleOutputRedirected())
        {
            System.Windows.MessageBox.Show(text, "Ralvalin 5 Setup self-test", System.Windows.MessageBoxButton.OK,
                ok ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Warning);
        }
        return ok ? 0 : 1;
    }

    private static bool HasConsoleOutputRedirected()
    {
        // If the redirect check throws, the output is treated as redirected and no dialog is
        // shown.
        try { return Console.IsOutputRedirected; }
        catch { return true; }
    }

    /// <summary>
    /// Doubled braces produce literal braces; e.g. a static config prints as {use_static_ip=True,
    /// static_ip='…', /24, dns='…', gw='…'}.
    /// </summary>
    private static string FormatIpConfig(IpConfig? c) => c is null
        ? "null"
        : $"{{use_static_ip={c.UseStaticIp}, static_ip='{c.StaticIp}', /{c.SubnetMaskSlash}, dns='{c.DnsAddress}', gw='{c.DefaultGateway}'}}";
}
