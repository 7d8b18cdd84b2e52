/*
 * Code-behind for the settings screen: it handles cache clearing, choosing or resetting the folder
 * where charts are saved, and the fleet roster. Every change is written through App.State and its
 * Fleet object. A new folder is accepted only after a probe write into it succeeds. The aircraft
 * count combo and the fleet table are rebuilt from Fleet on load, when fleet mode is toggled,
 * after each edit made in the table, and, through the dispatcher, whenever Fleet raises
 * PropertyChanged. Scroll requests from other screens are handled only while the view is loaded.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using DorroRen.Services;

namespace DorroRen.Views;

[System.Diagnostics.CodeAnalysis.SuppressMessage("Interoperability", "CA1416:Validate platform compatibility", Justification = "Windows-only WPF app")]
public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        this.InitializeComponent();

        // BeginInvoke queues the rebuild on this view's UI thread rather than running it inside
        // the PropertyChanged call, so a change raised on another thread still touches controls on
        // the right one.
        App.State.Fleet.PropertyChanged += (_, _) =>
            Dispatcher.BeginInvoke(new Action(RenderFleetTable));
        // Pairs with the subscriptions in Loaded, so an unloaded view stops reacting to scroll
        // requests.
        this.Unloaded += (_, _) =>
        {
            App.State.ScrollSettingsToRegionsRequested -= OnScrollToRegions;
            App.State.ScrollSettingsToProductsRequested -= OnScrollToProducts;
        };

        this.Loaded += (_, _) =>
        {
            // Other screens can ask for the regions or products section; bring it
            // into view so the user doesn't have to hunt for it. Subscribed on every load, since
            // Unloaded drops these.
            App.State.ScrollSettingsToRegionsRequested += OnScrollToRegions;
            App.State.ScrollSettingsToProductsRequested += OnScrollToProducts;
            RenderAircraftCountCombo();
            RenderFleetTable();
        };
    }

    /// <summary>
    /// Loaded priority waits until layout has run, so BringIntoView works on a section whose
    /// position is known; the null check covers a section not yet created.
    /// </summary>
    void OnScrollToRegions() => Dispatcher.BeginInvoke(DispatcherPriority.Loaded,
        () => RegionsSection?.BringIntoView());

    void OnScrollToProducts() => Dispatcher.BeginInvoke(DispatcherPriority.Loaded,
        () => ProductsSection?.BringIntoView());

    void ClearCache_Click(object sender, RoutedEventArgs e)
    {
        // Cancel is the default button, so pressing Enter does not wipe the cache by accident.
        var result = MessageBox.Show(
            "This will delete all locally cached chart downloads. You will need to re-download charts on the next sync.",
            "Clear Cache?",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning,
            MessageBoxResult.Cancel);

        if (result == MessageBoxResult.OK)
            App.State.ClearCacheCommand.Execute(null);
    }

    // MARK: - Chart data location

    void ChangeDataLocation_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Choose where to keep downloaded charts",
            Multiselect = false,
        };
        // Start where charts are now.
        try { dialog.InitialDirectory = App.State.CachePath; } catch { /* ignore */ }

        // ShowDialog returns a nullable bool; anything other than true (cancel or close) leaves
        // the setting alone.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        var chosen = dialog.FolderName;
        if (string.IsNullOrWhiteSpace(chosen)) return;

        // Picking the folder charts already go to changes nothing.
        var defaultRoot = AppPaths.ChartDataRoot;
        // Both paths are made absolute, stripped of trailing backslashes and compared without
        // case, so "C:\Charts\" and "c:\charts" count as the same folder.
        if (string.Equals(
                System.IO.Path.GetFullPath(chosen).TrimEnd('\\'),
                System.IO.Path.GetFullPath(defaultRoot).TrimEnd('\\'),
                StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The folder is checked before the setting changes, so a failed probe leaves the old
        // location in force.
        if (!CanWriteTo(chosen, out var reason))
        {
            MessageBox.Show(
                $"Charts can't be saved to that folder.\n\n{chosen}\n\n{reason}\n\nThe location hasn't been changed.",
                "Can't use that folder", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        App.State.SetChartDataPath(chosen);

        // defaultRoot was read before SetChartDataPath, so the message names the folder charts
        // were going to until now.
        MessageBox.Show(
            $"New charts will be saved to:\n{chosen}\n\n" +
            $"Charts already downloaded were left where they were:\n{defaultRoot}\n\n" +
            "They aren't used any more, so you can delete that folder yourself if " +
            "you want the space back.",
            "Chart location changed", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    void ResetDataLocation_Click(object sender, RoutedEventArgs e)
    {
        // Captured before the reset, so the message below can show both the root in force before
        // the reset and the one read after it.
        var defaultRoot = AppPaths.ChartDataRoot;

        App.State.ResetChartDataPath();

        MessageBox.Show(
            $"New charts will be saved to the default location:\n{AppPaths.ChartDataRoot}\n\n" +
            $"Charts already downloaded were left where they were:\n{defaultRoot}",
            "Chart location changed", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Can the app write charts into this folder? The only reliable answer
    /// is to try.
    /// </summary>
    static bool CanWriteTo(string folder, out string reason)
    {
        try
        {
            // Creates the folder and any missing parents, so a path that doesn't exist yet can
            // still pass.
            System.IO.Directory.CreateDirectory(folder);
            // A small file is written and deleted at once; success of both steps is the test.
            var probe = System.IO.Path.Combine(folder, ".dorroren-writetest");
            System.IO.File.WriteAllText(probe, "ok");
            System.IO.File.Delete(probe);
            // Empty on success; callers read reason only when false comes back.
            reason = "";
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // Access failures get a plain-language message; every other failure passes on the
            // exception's own text.
            reason = "Windows won't allow this app to write there.";
            return false;
        }
        catch (System.IO.IOException ex)
        {
            reason = ex.Message;
            return false;
        }
        catch (Exception ex)
        {
            reason = ex.Message;
            return false;
        }
    }

    // MARK: - Fleet Mode

    void OnFleetModeToggled(object sender, RoutedEventArgs e)
    {
        // The toggle is applied first so both rebuilds read the new fleet mode.
        App.State.FleetModeDidToggle();
        RenderAircraftCountCombo();
        RenderFleetTable();
    }

    void RenderAircraftCountCombo()
    {
        var fleet = App.State.Fleet;
        // The handler is detached while the items and selection are reset, so a rebuild never
        // triggers OnAircraftCountChanged and its removal prompt.
        AircraftCountCombo.SelectionChanged -= OnAircraftCountChanged;
        // The combo offers counts from 1 to 10.
        AircraftCountCombo.ItemsSource = Enumerable.Range(1, 10).ToList();
        AircraftCountCombo.SelectedItem = fleet.AircraftCount;
        AircraftCountCombo.SelectionChanged += OnAircraftCountChanged;
    }

    void OnAircraftCountChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores a selection that isn't an int, such as a cleared selection.
        if (AircraftCountCombo.SelectedItem is not int count) return;
        var fleet = App.State.Fleet;

        // Asks which aircraft a smaller count would drop; an empty result means growing or keeping
        // the size, which needs no confirmation.
        var losing = fleet.RowsLostByShrinking(count);
        if (losing.Count > 0)
        {
            var names = string.Join(", ", losing.Select(a => a.TailNumber));
            var ok = MessageBox.Show(
                $"{names} will be removed from the fleet. Any sticks assigned to them become unassigned and return to the Downloader.",
                "Remove aircraft?", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel);
            if (ok != MessageBoxResult.OK)
            {
                // On cancel the count was never changed, so rebuilding puts the combo back on the
                // fleet's current value.
                RenderAircraftCountCombo();
                return;
            }
        }
        fleet.AircraftCount = count;
        RenderFleetTable();
    }

    // MARK: - Fleet table

    async void OnVerifyFleetClicked(object sender, RoutedEventArgs e)
    {
        // Disabled for the duration so a second click can't start an overlapping verification;
        // finally re-enables it even if VerifyAllAsync throws, though the table is then not
        // rebuilt.
        VerifyFleetButton.IsEnabled = false;
        try { await App.State.Fleet.VerifyAllAsync(); }
        finally { VerifyFleetButton.IsEnabled = true; }
        RenderFleetTable();
    }

    // The editable aircraft roster, rebuilt from the FleetState roster.
    void RenderFleetTable()
    {
        var fleet = App.State.Fleet;
        // Each call throws away every row and builds them all again, which is why each edit
        // handler below ends with RenderFleetTable.
        FleetTable.Items.Clear();
        foreach (var plane in fleet.Roster)
            FleetTable.Items.Add(BuildAircraftRow(plane, fleet));
    }

    // Translucent white fields with white text for the dark UI.
    static readonly Brush FieldBackground = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255));
    static readonly Brush FieldBorder = new SolidColorBrush(Color.FromArgb(51, 255, 255, 255));
    static readonly FontFamily IconFontFamily = new("Segoe MDL2 Assets");

    /// <summary>
    /// Applied to each text box and button in the rows, so all editable controls share one look.
    /// </summary>
    void StyleField(Control c)
    {
        c.Foreground = Brushes.White;
        c.Background = FieldBackground;
        c.BorderBrush = FieldBorder;
        c.BorderThickness = new Thickness(1);
        c.Padding = new Thickness(6, 4, 6, 4);
        // TextBox carets are black, which vanishes against the dark field — so
        // white.
        if (c is TextBox tb) tb.CaretBrush = Brushes.White;
    }

    UIElement BuildAircraftRow(Models.Aircraft plane, FleetState fleet)
    {
        // Five columns: tail number (110), activation codes (remaining width), serial (90), market
        // status (150) and the remove button (32).
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });

        // Tail number (editable)
        var tailBox = new TextBox
        {
            Text = plane.TailNumber,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        StyleField(tailBox);
        AutomationProperties.SetAutomationId(tailBox, $"AircraftTailBox_{plane.Id}");
        // The tail number is saved only when the box loses focus, trimmed of surrounding spaces.
        tailBox.LostFocus += (_, _) =>
        {
            plane.TailNumber = tailBox.Text.Trim();
            fleet.NotifyRosterChanged();
        };
        Grid.SetColumn(tailBox, 0);
        grid.Children.Add(tailBox);

        // Activation codes column
        var codesPanel = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
        // Loops over a copy; each remove button captures its own code string for its handler.
        foreach (var code in plane.ActivationCodes.ToList())
        {
            var codeRow = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            var removeBtn = new Button { Content = "✕", Width = 22, Padding = new Thickness(0) };
            StyleField(removeBtn);
            removeBtn.Click += (_, _) =>
            {
                plane.ActivationCodes.Remove(code);
                // Verified codes are stored in normalized form, so the normalized code is removed
                // there while the raw text is removed from ActivationCodes.
                plane.VerifiedCodes.Remove(Models.Aircraft.NormalizeCode(code));
                fleet.NotifyRosterChanged();
                RenderFleetTable();
            };
            DockPanel.SetDock(removeBtn, Dock.Right);
            codeRow.Children.Add(removeBtn);
            codeRow.Children.Add(new TextBlock
            {
                Text = code,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 4, 0),
            });
            codesPanel.Children.Add(codeRow);
        }

        var addBox = new TextBox { Width = 140, HorizontalAlignment = HorizontalAlignment.Left };
        StyleField(addBox);
        AutomationProperties.SetAutomationId(addBox, $"AddCodeBox_{plane.Id}");
        var addBtn = new Button
        {
            Content = "Add activation code…",
            Margin = new Thickness(0, 4, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        StyleField(addBtn);
        AutomationProperties.SetAutomationId(addBtn, $"AddCodeButton_{plane.Id}");
        addBtn.Click += (_, _) =>
        {
            var raw = addBox.Text.Trim();
            // Blank input is ignored; the code is stored as typed, apart from trimming, with no
            // duplicate check here.
            if (raw.Length == 0) return;
            plane.ActivationCodes.Add(raw);
            addBox.Text = "";
            fleet.NotifyRosterChanged();
            RenderFleetTable();
        };
        codesPanel.Children.Add(addBox);
        codesPanel.Children.Add(addBtn);
        Grid.SetColumn(codesPanel, 1);
        grid.Children.Add(codesPanel);

        // Serial column
        var serial = plane.ActivationCodes
            .Select(Models.Aircraft.NormalizeCode)
            .Select(c => fleet.Sessions.TryGetValue(c, out var s) ? s.SerialNumber : null)
            .FirstOrDefault(s => !string.IsNullOrEmpty(s)) ?? "—";
        var serialBlock = new TextBlock
        {
            Text = serial,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(serialBlock, 2);
        grid.Children.Add(serialBlock);

        // Market status column
        var marketCode = plane.ActivationCodes
            .Select(Models.Aircraft.NormalizeCode)
            .Select(c => fleet.Sessions.TryGetValue(c, out var s) ? s.SkuDisplayName : null)
            .FirstOrDefault(s => !string.IsNullOrEmpty(s)) ?? "—";
        // Verified shows the market name; states without their own case show the market name if
        // one is known, otherwise "Not verified".
        var statusText = fleet.VerificationFor(plane) switch
        {
            Models.AircraftVerification.Verified  => marketCode,
            Models.AircraftVerification.Verifying => "Verifying…",
            Models.AircraftVerification.Mismatch  => "Market mismatch",
            Models.AircraftVerification.Failed    => "Failed",
            _ => marketCode == "—" ? "Not verified" : marketCode,
        };
        var statusBlock = new TextBlock
        {
            Text = statusText,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetColumn(statusBlock, 3);
        grid.Children.Add(statusBlock);

        // Remove column: just the trash icon.
        var trashButton = new Button
        {
            Content = new TextBlock
            {
                Text = "\uE74D",                 // Segoe MDL2 Assets "Delete" glyph
                FontFamily = IconFontFamily,
                Foreground = (Brush)new BrushConverter().ConvertFromString("#F0483E")!,
            },
            FontSize = 14.0,
            Width = 26,
            Height = 26,
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            ToolTip = "Remove this aircraft",
        };
        AutomationProperties.SetAutomationId(trashButton, $"RemoveAircraftButton_{plane.Id}");
        trashButton.Click += (_, _) =>
        {
            // Only an aircraft that IsFilledIn needs confirmation; others are removed at once.
            if (plane.IsFilledIn)
            {
                var ok = MessageBox.Show(
                    $"{plane.TailNumber} will be removed from the fleet. Any sticks assigned to it become unassigned and return to the Downloader.",
                    "Remove aircraft?",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Warning,
                    MessageBoxResult.Cancel);
                if (ok != MessageBoxResult.OK) return;
            }
            // Removal changes the aircraft count, so the combo is rebuilt as well as the table.
            fleet.RemoveAircraft(plane.Id);
            // Re-populate the combo and the table so the count + row stay in sync.
            RenderAircraftCountCombo();
            RenderFleetTable();
        };
        Grid.SetColumn(trashButton, 4);
        grid.Children.Add(trashButton);

        return grid;
    }
}
