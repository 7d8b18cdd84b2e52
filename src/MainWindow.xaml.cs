using System.Windows;
using DorroRen.Models;
using DorroRen.ViewModels;

namespace DorroRen;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();

    /// <summary>Drop a stick chip onto a live aircraft row = assign it.</summary>
    private void OnAircraftRowDrop(object sender, DragEventArgs e)
    {
        // Only rows whose DataContext is an Aircraft accept the drop; anything else is ignored.
        if (sender is not FrameworkElement { DataContext: Aircraft aircraft }) return;
        // The format key must match the one the stick chip's drag source uses, or GetData returns
        // null and nothing happens.
        if (e.Data.GetData("dorroren-stick") is not string volumeLetter) return;
        ((AppState)DataContext).AssignStickToAircraftAsync(volumeLetter, aircraft.Id);
        // Stops the drop from bubbling to an enclosing drop handler.
        e.Handled = true;
    }

    /// <summary>Opens the window that prepares a plugged-in drive for a display.</summary>
    private void OnPrepareDriveClick(object sender, RoutedEventArgs e) =>
        new Views.PrepareDriveWindow { Owner = this }.ShowDialog();

    /// <summary>Drop a stick chip onto the pending-stick row = unassign it.</summary>
    private void OnDownloaderRowDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData("dorroren-stick") is not string volumeLetter) return;
        ((AppState)DataContext).UnassignStickAsync(volumeLetter);
        e.Handled = true;
    }
}
