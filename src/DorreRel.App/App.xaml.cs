using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using DorreRel.App.Composition;
using DorreRel.App.ViewModels;
using DorreRel.Core.Abstractions;
using DorreRel.Core.Connection;
using DorreRel.Platform.Windows;
using DorreRel.Platform.Windows.Networking;

namespace DorreRel.App;

/// <summary>
/// Composition root. Picks the mode (startup self-test, host-restore
/// recovery, or the normal single-instance UI) and wires the services
/// together.
/// </summary>
public partial class App : Application
{
    // Local\ namespace: single instance per signed-in user session.
    private const string InstanceMutexName = @"Local\DorreRel.Instance";

    // Assigned in OnStartup; read in OnExit. Null until startup has run.
    private IFl5ConnectionManager? _manager;

    // Set once OnMainWindowClosing has reverted host changes, so the
    // follow-up Close() doesn't revert a second time.
    private bool _closeReverted;

    // Held for the whole session; released in OnExit.
    private Mutex? _instanceMutex;

    /// <summary>
    /// Created before any mode check, so self-test, restore and the UI all use the same
    /// real-or-mock choice made from the arguments.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var manager = AppServices.CreateConnectionManager(e.Args);
        _manager = manager;

        // Validation harness: no UI, no single-instance constraints.
        if (e.Args.Any(a => string.Equals(a, "--selftest", System.StringComparison.OrdinalIgnoreCase)))
        {
            // The exit code is 0 only when every PASS/FAIL check held, and 1 otherwise.
            var exitCode = await SelfTest.RunAsync(manager);
            Shutdown(exitCode);
            return;
        }

        // Recovery harness: restore any leftover pending backup and exit
        // without showing any UI.
        if (e.Args.Any(a => string.Equals(a, HostRestoreJournal.RestoreArgument, System.StringComparison.OrdinalIgnoreCase)))
        {
            // No window is opened here, so the process ends only at the explicit Shutdown(0)
            // below.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            await Task.Run(() =>
            {
                // This runs on a pool thread, so that thread owns the mutex, not the UI thread
                // that later runs OnExit.
                _instanceMutex = new Mutex(false, InstanceMutexName);
                try
                {
                    _instanceMutex.WaitOne(System.TimeSpan.FromSeconds(60));
                }
                catch (AbandonedMutexException) { /* still a valid acquisition */ }

                // Waits up to a minute for a running instance to let go of
                // the mutex, then restores either way.
                manager.RestorePendingHostChanges();
            });
            Shutdown(0);
            return;
        }

        // Single instance: a second launch of the EXE while Ralvalin is
        // already running shows a dialog and exits instead of two
        // independent copies racing the module's hosts/DNS writes.
        _instanceMutex = new Mutex(false, InstanceMutexName);
        bool ownsMutex;
        try
        {
            // A zero timeout makes this a probe that returns false at once while another instance
            // holds the mutex.
            ownsMutex = _instanceMutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            ownsMutex = true; // a previous instance crashed; we now own it
        }
        if (!ownsMutex)
        {
            MessageBox.Show(
                "Ralvalin 5 Setup is already running.",
                "Ralvalin 5 Setup",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            // Nulling the field makes OnExit skip both the restore and the release, so a rejected
            // launch never touches the running instance's host changes.
            _instanceMutex.Dispose();
            _instanceMutex = null;
            Shutdown(0);
            return;
        }

        // Last-resort safety nets: a crash or session end must never
        // strand a temporary host change.
        DispatcherUnhandledException += (_, _) => manager.RestorePendingHostChanges();
        AppDomain.CurrentDomain.UnhandledException += (_, _) => manager.RestorePendingHostChanges();
        SessionEnding += (_, _) => manager.RestorePendingHostChanges();

        // Crash-recovery happens exactly once per process start (covers
        // a crashed previous run). The X-button close path sets
        // _closeReverted to skip reverting again.
        await Task.Run(manager.RestorePendingHostChanges);

        // Built only after the startup restore has finished, so the new session starts from
        // restored host settings.
        var coordinator = AppServices.CreateCoordinator(manager);
        var mainVm = new MainViewModel(coordinator, Shutdown);
        var window = new MainWindow { DataContext = mainVm };
        // Closing the window disconnects and reverts host changes first
        // when this session made any.
        window.Closing += (_, args) => OnMainWindowClosing(window, coordinator, args);
        window.Show();

        // Kick off the initial screen.
        mainVm.StartAsync();
    }

    private async void OnMainWindowClosing(Window window, Fl5OnboardingCoordinator coordinator, CancelEventArgs args)
    {
        // The Close() at the end of this method raises Closing again, and the flag lets that
        // second pass through.
        if (_closeReverted)
        {
            return;
        }

        // A host change only needs reverting if this session has changes
        // to revert or is connected.
        var needsRevert = coordinator.HasChangesToRevert
                          || coordinator.State is ConnectedState or InternetStateBase;
        if (!needsRevert)
        {
            // Nothing to restore; let the normal close proceed.
            return;
        }

        // Cancel must be set before the first await: the handler is async void, so WPF reads
        // args.Cancel as soon as it yields.
        args.Cancel = true;
        _closeReverted = true;
        window.IsEnabled = false;
        // Visible feedback while the close path waits for the revert.
        window.Title += " — disconnecting…";

        // Disconnect within a timeout, then restore unconditionally.
        try
        {
            // The 15-second delay caps the wait; a slower disconnect keeps running while the
            // restore goes ahead.
            await Task.WhenAny(coordinator.DisconnectAsync(), Task.Delay(System.TimeSpan.FromSeconds(15)));
        }
        catch
        {
            // Coordinator faults are non-fatal; restore still runs.
        }
        // Runs off the UI thread so the disabled window can still repaint its title.
        await Task.Run(() => _manager?.RestorePendingHostChanges());
        window.Close();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            if (_instanceMutex is not null)
            {
                // Reached only by a process that held the mutex or waited for it in restore mode;
                // a rejected second launch has already cleared the field.
                _manager?.RestorePendingHostChanges();
                // ReleaseMutex throws ApplicationException when the calling thread doesn't own the
                // mutex, as after the restore path acquired it on a pool thread or its wait timed
                // out.
                try { _instanceMutex.ReleaseMutex(); }
                catch (ApplicationException) { /* already released */ }
                _instanceMutex.Dispose();
            }
        }
        finally
        {
            base.OnExit(e);
        }
    }
}
