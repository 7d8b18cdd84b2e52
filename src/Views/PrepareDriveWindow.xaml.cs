/*
 * Lists the drives from App.State.PreparableDrives as display rows, and checking a row records
 * that drive's root and enables the Dynon and AFS buttons. Either button sends the root and vendor
 * to App.State.PrepareDrive and reports the result in a message box. After a failure, or a success
 * that leaves drives still to prepare, Load rebuilds the list and clears the selection. The window
 * closes with DialogResult true once App.State reports no preparable drives remain.
 */
using System.Windows;
using DorroRen.Models;
using DorroRen.Services;

namespace DorroRen.Views;

/// <summary>
/// Lets the user prepare a plugged-in USB drive for a display vendor: Dynon
/// gets its base folder created on the drive, AFS gets the volume renamed to
/// AFS_DATA. Closes itself once no drives are left to prepare.
/// </summary>
public partial class PrepareDriveWindow : Window
{
    /// <summary>
    /// Null until a row is checked, and reset by every Load, so the buttons stay disabled until a
    /// new pick.
    /// </summary>
    private string? _selectedRoot;

    public PrepareDriveWindow()
    {
        InitializeComponent();
        Load();
    }

    private void Load()
    {
        var rows = App.State.PreparableDrives.Select(d => new Row
        {
            Root = d.Root,
            Label = string.IsNullOrWhiteSpace(d.Label) ? "(no name)" : d.Label,
            SizeAndFormat = $"{FileNameFormatter.FormatBytes(d.TotalBytes)} · {d.Format}",
            CanPrepare = d.CanPrepare,
            BlockedReason = d.BlockedReason
        }).ToList();

        DriveList.ItemsSource = rows;

        // Load swaps in a new ItemsSource, so no row is checked anymore; the selection and buttons
        // are reset to match.
        _selectedRoot = null;
        DynonButton.IsEnabled = false;
        AfsButton.IsEnabled = false;

        ActionNote.Text = rows.Count == 0
            ? "No drives to prepare. Plug in the USB stick you want to use."
            : "Select a drive to see what each option will do.";
    }

    private void Drive_Checked(object sender, RoutedEventArgs e)
    {
        // A sender that is not a FrameworkElement or has no string Tag leaves the selection empty
        // and disables both buttons.
        _selectedRoot = (sender as FrameworkElement)?.Tag as string;
        var hasSelection = !string.IsNullOrEmpty(_selectedRoot);

        DynonButton.IsEnabled = hasSelection;
        AfsButton.IsEnabled = hasSelection;

        if (hasSelection)
        {
            ActionNote.Text =
                $"Dynon: creates the folder {App.State.PrepareStickBaseDir} on {_selectedRoot}. Nothing else changes.\n" +
                $"AFS: renames {_selectedRoot} to AFS_DATA. The drive stops showing its current name in Windows.";
        }
    }

    private void PrepareDynon_Click(object sender, RoutedEventArgs e)
    {
        Prepare(VectorVendor.Dynon);
    }

    private void PrepareAfs_Click(object sender, RoutedEventArgs e)
    {
        // Only AFS asks for confirmation, with No as the default button, so pressing Enter
        // cancels.
        var confirm = MessageBox.Show(
            $"Rename {_selectedRoot} to AFS_DATA?\n\n" +
            "The drive will stop showing its current name in Windows. Files already on it are left alone.",
            "Prepare for AFS?", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        Prepare(VectorVendor.Afs);
    }

    private void Prepare(VectorVendor vendor)
    {
        // The buttons are disabled without a selection, but this check still keeps an empty root
        // from reaching PrepareDrive.
        if (string.IsNullOrEmpty(_selectedRoot))
        {
            return;
        }

        var root = _selectedRoot;
        if (!App.State.PrepareDrive(root, vendor, out var error))
        {
            MessageBox.Show($"Couldn't prepare {root}.\n\n{error}",
                "Prepare a drive", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Rebuilds the rows from App.State's current drive list; the user must pick a drive
            // again.
            Load();
            return;
        }

        MessageBox.Show(vendor == VectorVendor.Afs
            ? $"{root} is now named AFS_DATA and should appear as a memory stick."
            : $"{root} now has a {App.State.PrepareStickBaseDir} folder and should appear as a memory stick.",
            "Drive prepared", MessageBoxButton.OK, MessageBoxImage.Information);

        // The window closes only after the last preparable drive; otherwise the list reloads so
        // further drives can be prepared.
        if (!App.State.HasPreparableDrives)
        {
            DialogResult = true;
            Close();
            return;
        }

        Load();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Returns false even if a drive was already prepared earlier while this window was open.
        DialogResult = false;
        Close();
    }

    public sealed class Row
    {
        public required string Root { get; init; }
        public required string Label { get; init; }
        public required string SizeAndFormat { get; init; }
        public required bool CanPrepare { get; init; }
        public required string BlockedReason { get; init; }

        /// <summary>
        /// Drives the visibility of the reason text: any non-empty BlockedReason shows it.
        /// </summary>
        public bool ShowBlockedReason => BlockedReason.Length > 0;
    }
}
