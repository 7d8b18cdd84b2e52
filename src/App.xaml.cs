using System;
using System.Linq;
using System.Threading;
using System.Windows;
using DorroRen.Models;
using DorroRen.Services;
using DorroRen.ViewModels;

namespace DorroRen;

public partial class App : Application
{
    // Named mutex — prevents two copies from running at once
    // (e.g. logon auto-start racing a manual launch).
    private static Mutex? _singleInstanceMutex;
    /// <summary>
    /// ReleaseMutex throws unless this thread owns the mutex, so OnExit checks this flag rather
    /// than releasing blindly.
    /// </summary>
    private static bool _ownsSingleInstanceMutex;
    private const string MutexName = @"DorroRen.SingleInstance.Mutex";

    /// <summary>The single app-wide state.</summary>
    public static AppState State { get; private set; } = null!;
    private TrayIcon? _tray;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Ownership is granted only when this call creates the mutex; if another copy already
        // holds it, createdNew is false and this process owns nothing.
        _singleInstanceMutex = new Mutex(initiallyOwned: true, MutexName, out bool createdNew);
        _ownsSingleInstanceMutex = createdNew;
        if (!createdNew)
        {
            // Tell the running copy to show itself, then bow out.
            SingleInstance.SignalExisting();
            // State is never assigned on this path, so OnExit must tolerate a null State.
            Shutdown();
            return;
        }

        DispatcherUnhandledException += OnUnhandledException;
        base.OnStartup(e);
        State = new AppState();
        var window = new MainWindow { DataContext = State };
        MainWindow = window;
        _tray = new TrayIcon(window);

        // Logon auto-start passes --startup → start minimized to the tray.
        // Only honoured in Automatic mode — a manual (supervised) user who put a
        // --startup shortcut in their startup folder still wants the window.
        bool startInTray = e.Args.Any(a => string.Equals(a, "--startup", StringComparison.OrdinalIgnoreCase))
            && State.AutomationMode == AutomationMode.Automatic;
        // Minimizing before Show keeps the window from appearing at full size first.
        if (startInTray) window.WindowState = WindowState.Minimized;

        window.Show();
        // Hide to the tray only after the window has been shown once.
        if (startInTray) _tray.HideToTray();

        // Another copy tried to launch while we run: show this window and stay.
        SingleInstance.StartListener(() => Dispatcher.Invoke(() => _tray?.ShowWindow()));
        State.OnLaunch();
    }

    // Last-resort: log it, then show a dialog so the pilot hears something
    // instead of silence, and keep the app alive.
    private void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        try { AppLogger.Shared.Error($"Unhandled UI exception: {e.Exception}"); } catch { /* may already be shutting down */ }
        MessageBox.Show(e.Exception.Message, "DorroRen — Unexpected error", MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking it handled keeps the dispatcher running instead of terminating the process.
        e.Handled = true;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try { _tray?.Dispose(); } catch { }
        try { State?.Shutdown(); } catch { }
        // OnExit runs on the UI thread that acquired the mutex in OnStartup, which ReleaseMutex
        // requires.
        if (_ownsSingleInstanceMutex)
        {
            try { _singleInstanceMutex?.ReleaseMutex(); } catch { }
            _ownsSingleInstanceMutex = false;
        }
        try { _singleInstanceMutex?.Dispose(); } catch { }
        base.OnExit(e);
    }
}
