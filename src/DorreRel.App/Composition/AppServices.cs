using System.IO;
using System.Text;
using DorreRel.Core.Abstractions;
using DorreRel.Core.Connection;
using DorreRel.Core.Mock;
using DorreRel.Core.Models;
using DorreRel.Platform.Windows;

namespace DorreRel.App.Composition;

/// <summary>
/// Picks the connection manager. <see cref="WindowsFl5ConnectionManager"/> is the
/// real one; the mock stays available as a dev fallback via <c>--mock</c> or
/// <c>FL5_HELPER_MANAGER=mock</c>.
/// </summary>
public static class AppServices
{
    public static IFl5ConnectionManager CreateConnectionManager(string[] args)
    {
        // The command line beats the environment variable, and the first of --real or --mock in
        // argument order wins.
        var useReal = ResolveUseReal(args);
        return useReal ? new WindowsFl5ConnectionManager() : new MockFl5ConnectionManager();
    }

    public static Fl5OnboardingCoordinator CreateCoordinator(IFl5ConnectionManager manager)
    {
        // Mock ↔ in-memory credentials, real ↔ platform store.
        IFl5CredentialStore credentials = manager.IsMock
            ? new InMemoryCredentialStore()
            : new WindowsCredentialStore();
        // Each call starts a new session log file.
        var log = new FileFl5Logger();
        log.Log($"Manager = {(manager.IsMock ? "mock" : "real (WindowsFl5ConnectionManager)")}");
        return new Fl5OnboardingCoordinator(manager, credentials, log);
    }

    private static bool ResolveUseReal(string[] args)
    {
        foreach (var a in args)
        {
            if (string.Equals(a, "--real", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(a, "--mock", StringComparison.OrdinalIgnoreCase)) return false;
        }

        var env = Environment.GetEnvironmentVariable("FL5_HELPER_MANAGER");
        // Only "mock" in any case selects the mock; an unset variable or any other value stays
        // real.
        if (string.Equals(env, "mock", StringComparison.OrdinalIgnoreCase)) return false;
        // "real" is the default.
        return true;
    }
}

/// <summary>
/// Writes every <see cref="IFl5Logger"/> line to a per-session log file under
/// <c>%LOCALAPPDATA%\DorreRel\logs</c> so diagnostics are capturable from a
/// WPF build, where there's no console. Also exposes <see cref="Path"/>.
/// </summary>
public sealed class FileFl5Logger : IFl5Logger
{
    private readonly string _path;
    public string Path => _path;
    private readonly object _gate = new();

    public FileFl5Logger()
    {
        var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorreRel", "logs");
        // If the folder can't be created, every later append fails silently and logging does
        // nothing.
        try { Directory.CreateDirectory(dir); } catch { }
        // Names resolve to the second, so two loggers created in the same second append to the
        // same file.
        _path = System.IO.Path.Combine(dir, $"session-{DateTime.Now:yyyyMMdd-HHmmss}.log");
        Log($"=== Ralvalin 5 Setup session log — {DateTime.Now:O} ===");
    }

    public void Log(string message)
    {
        var line = $"{DateTime.Now:HH:mm:ss.fff}  {message}{Environment.NewLine}";
        // The lock keeps lines from several threads on this instance from interleaving.
        lock (_gate)
        {
            try { File.AppendAllText(_path, line, Encoding.UTF8); } catch { }
        }
    }
}
