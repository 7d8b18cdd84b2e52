using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DorroRen.Services;
using Microsoft.Win32;

namespace DorroRen.Views;

/// <summary>
/// The application log view, with save, clear and copy actions.
/// </summary>
public partial class LogView : UserControl
{
    public LogView()
    {
        InitializeComponent();
        // Subscribing on Loaded and unsubscribing on Unloaded stops the shared logger from keeping
        // this view alive after it leaves the window, and resumes auto-scroll when it comes back.
        Loaded += (_, _) => AppLogger.Shared.EntryAdded += OnEntryAdded;
        Unloaded += (_, _) => AppLogger.Shared.EntryAdded -= OnEntryAdded;
    }

    private void OnEntryAdded(LogEntry _)
    {
        // Queue the scroll so it runs after the new entry has been laid out.
        if (AutoScrollCheck.IsChecked == true)
        {
            Dispatcher.BeginInvoke(new Action(() => LogScroll.ScrollToEnd()));
        }
    }

    // ---- actions ---------------------------------------------------------

    private void SaveLog_Click(object sender, RoutedEventArgs e)
    {
        // Invariant culture keeps the timestamp digits the same under any user locale. The format
        // has no colons, which Windows file names cannot contain.
        var dialog = new SaveFileDialog
        {
            FileName = $"DorroRen-Log-{DateTime.Now.ToString("yyyy-MM-dd-HHmmss", System.Globalization.CultureInfo.InvariantCulture)}.txt",
            Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*",
            DefaultExt = ".txt"
        };
        if (dialog.ShowDialog() == true)
        {
            try
            {
                System.IO.File.WriteAllText(dialog.FileName, AppLogger.Shared.SnapshotText());
            }
            catch (Exception ex)
            {
                // Failures go into the log itself rather than a message box.
                AppLogger.Shared.Warn($"Save log failed: {ex.Message}");
            }
        }
    }

    private void ClearLog_Click(object sender, RoutedEventArgs e)
    {
        // No is the default button, so pressing Enter does not clear the log.
        if (MessageBox.Show("This clears the in-memory log. Log files on disk are not affected.",
                "Clear Log?", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes)
        {
            AppLogger.Shared.ClearInMemory();
        }
    }

    private void CopyAll_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The clipboard can be held open by another process. That failure is logged instead of
            // thrown.
            Clipboard.SetText(AppLogger.Shared.SnapshotText());
        }
        catch (Exception ex)
        {
            AppLogger.Shared.Warn($"Copy log failed: {ex.Message}");
        }
    }
}
