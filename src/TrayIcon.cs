using System;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using DorroRen.Models;
using DorroRen.ViewModels;

namespace DorroRen;

/// <summary>
/// Tray-resident mode. Closing the window doesn't quit — the app keeps
/// watching for fresh chart cycles (the whole point of Automatic mode
/// is that you don't have to remember to open it before a flight).
/// Right-click → Quit is the only hard exit. Started with --startup
/// (logon auto-start) the main window stays hidden until you ask.
///
/// Automatic ↔ Manual switching happens in Settings while the app runs,
/// so this listens to AppState and flips the tray treatment live: the
/// icon is shown in Automatic mode (the app is doing unattended work
/// worth keeping a reachable presence for) and hidden in Manual mode.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly Window _window;
    private readonly NotifyIcon _icon;
    /// <summary>
    /// Set only by Quit, so the Closing triggered by Shutdown is not cancelled.
    /// </summary>
    private bool _reallyExit;
    /// <summary>
    /// A single flag for both messages, so at most one balloon appears per run.
    /// </summary>
    private bool _balloonShown;

    /// <summary>
    /// Read on every use, so Settings changes apply immediately; App.State must already be assigned
    /// before this class is constructed.
    /// </summary>
    private static bool BackgroundMode => App.State.AutomationMode == AutomationMode.Automatic;

    public TrayIcon(Window window)
    {
        _window = window;
        _icon = new NotifyIcon
        {
            Text = "DorroRen",
            Icon = LoadIcon(),
            Visible = BackgroundMode,
        };

        var menu = new ContextMenuStrip();
        menu.Items.Add("Open DorroRen", null, (_, _) => ShowWindow());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quit", null, (_, _) => Quit());
        _icon.ContextMenuStrip = menu;
        _icon.DoubleClick += (_, _) => ShowWindow();

        _window.Closing += OnClosing;
        _window.StateChanged += OnStateChanged;
        // Unsubscribed in Dispose so State stops calling into a disposed icon.
        App.State.PropertyChanged += OnStatePropertyChanged;
    }

    /// <summary>Prefer the embedded app.ico so the tray
    /// icon matches the window and taskbar icons; fall back to the exe's
    /// own icon, then the generic application icon.</summary>
    private static Icon LoadIcon()
    {
        try
        {
            var res = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/app.ico"));
            if (res is not null) return new Icon(res.Stream);
        }
        catch { /* fall through */ }
        try
        {
            var exePath = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exePath))
                return Icon.ExtractAssociatedIcon(exePath) ?? SystemIcons.Application;
        }
        catch { /* fall through */ }
        return SystemIcons.Application;
    }

    private void OnStatePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AppState.AutomationMode)) return;
        // Marshal to the UI thread — NotifyIcon is WinForms and main-thread only.
        _window.Dispatcher.Invoke(() => _icon.Visible = BackgroundMode);
    }

    private void OnStateChanged(object? sender, EventArgs e)
    {
        // Minimizing in the background-mode tray still drops to the tray.
        // (Manual mode keeps the normal taskbar minimize.)
        if (BackgroundMode && _window.WindowState == WindowState.Minimized)
            HideToTray();
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_reallyExit) return; // genuine quit sequence

        // Checked before the mode, so a sync in progress also hides to the tray in Manual mode.
        if (App.State.IsSyncing)
        {
            // Never strand a half-written chart cycle: a sync in flight
            // always ends to the tray — in BOTH modes. The tray is the
            // recovery affordance, so it must stay visible: even in Manual
            // mode (no persistent tray icon) a sync that starts just before
            // a closing attempt would otherwise be trapped; showing the
            // icon then is cheaper than a trapped pilot.
            _icon.Visible = true;
            e.Cancel = true;
            HideToTray();
            if (!_balloonShown)
            {
                _balloonShown = true;
                _icon.ShowBalloonTip(3000, "DorroRen",
                    "A USB stick is still loading — hiding to the tray until it finishes. Right-click the icon to quit.",
                    ToolTipIcon.Info);
            }
            return;
        }

        if (!BackgroundMode)
        {
            // Manual mode wants the taskbar's normal-app behaviour —
            // allow the real close and make sure no stray tray icon lingers.
            _icon.Visible = false;
            return;
        }

        e.Cancel = true;
        HideToTray();
        if (!_balloonShown)
        {
            _balloonShown = true;
            _icon.ShowBalloonTip(3000, "DorroRen",
                "Still running in the tray — new chart cycles download automatically. Right-click the icon to quit.",
                ToolTipIcon.Info);
        }
    }

    /// <summary>
    /// Hide keeps the window alive; a window that has actually closed cannot be shown again.
    /// </summary>
    public void HideToTray() => _window.Hide();

    public void ShowWindow()
    {
        _window.Show();
        // Set after Show because the window may have been minimized before it was hidden.
        _window.WindowState = WindowState.Normal;
        _window.Activate();
        // A restore from the tray can leave the card chrome unpainted
        // (blank strip at the top, buttons missing until the next
        // interaction). Topmost-then-clear forces an immediate re-Z-order
        // and repaint; the nudge below covers the residual case.
        _window.Topmost = true;
        _window.Topmost = false;
        NudgeChromeRedraw();
    }

    // Right after a restore the card chrome can keep a stale buffer; a
    // 1-DIP width change and back makes WPF re-measure the window so the
    // surface is rebuilt against the correct layout.
    private void NudgeChromeRedraw()
    {
        var w = _window.Width;
        _window.Width = w + 1;
        // Restores the original width, so the user sees no size change.
        _window.Width = w;
    }

    private void Quit()
    {
        _reallyExit = true;
        // Hidden before Shutdown so no ghost icon stays in the notification area.
        _icon.Visible = false;
        System.Windows.Application.Current.Shutdown();
    }

    public void Dispose()
    {
        try { App.State.PropertyChanged -= OnStatePropertyChanged; } catch { }
        // Hiding before Dispose removes the icon from the notification area immediately.
        _icon.Visible = false;
        _icon.Dispose();
    }
}
