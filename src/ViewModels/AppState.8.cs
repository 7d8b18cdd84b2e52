/*
 * Reacts to changes in the USB stick list and inspects each stick's ledger in the background
 * against the target cycle. It also handles eject, the re-check of write access, drive preparation
 * and assigning sticks to fleet aircraft. OnUsbChanged clears state for sticks that are gone,
 * inspects valid sticks not yet inspected, refreshes the tiles and re-checks the automatic write;
 * only its first call also checks the automatic download. Inspection, eject and marker writes run
 * on Task.Run. Inspection and eject return their results through Ui(...), which updates the
 * per-stick dictionaries the tile code reads and then calls RefreshTiles.
 */
using System.IO;
using DorroRen.Models;
using DorroRen.Services;

namespace DorroRen.ViewModels;

// USB sticks: plug and unplug, inspection, stick actions, preparing a drive, and fleet assignment.
public sealed partial class AppState : ObservableObject
{
    /// <summary>
    /// False until the first OnUsbChanged, which uses it to run the automatic download check once.
    /// </summary>
    private bool _usbSettled;
    /// <summary>
    /// The latest result per stick Id; an entry is removed when its stick leaves the list.
    /// </summary>
    private readonly Dictionary<string, StickInspection> _stickInspection = new();
    /// <summary>
    /// One running inspection per stick; the entry goes when its result is applied or it is
    /// canceled.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _inspections = new();
    /// <summary>The target the sticks were last inspected against.</summary>
    private string? _inspectionTarget;
    /// <summary>
    /// Sticks with an eject in progress; tiles show them as ejecting and can't eject them again.
    /// </summary>
    private readonly HashSet<string> _ejecting = new();
    /// <summary>
    /// The last eject error per stick, cleared on a new eject attempt or when the stick leaves.
    /// </summary>
    private readonly Dictionary<string, string> _ejectErrors = new();

    public IEnumerable<PreparableDrive> PreparableDrives => _usb.PreparableDrives;
    public bool HasPreparableDrives => _usb.PreparableDrives.Count > 0;
    public string PrepareStickBaseDir => UsbDetector.DynonBaseDir;

    /// <summary>The stick list changed: inspect the new sticks, rebuild the tiles, re-check the automatic load.</summary>
    private void OnUsbChanged()
    {
        // Read before the flag is set, so only the very first call sees true.
        var firstSettle = !_usbSettled;
        _usbSettled = true;
        var ids = _usb.Sticks.Select(s => s.Id).ToHashSet();
        // ToList copies the keys first, because removing from a Dictionary while enumerating its
        // keys throws.
        foreach (var gone in _stickInspection.Keys.Where(id => !ids.Contains(id)).ToList())
        {
            CancelInspection(gone);
            _stickInspection.Remove(gone);
            _ejectErrors.Remove(gone);
        }
        // A stick that already has a result keeps it; re-inspection after a target change is
        // started by RefreshTiles instead.
        foreach (var stick in _usb.Sticks.Where(s => s.IsValidFormat && !_stickInspection.ContainsKey(s.Id)))
            Inspect(stick);
        Raise(nameof(HasPreparableDrives));
        RefreshTiles();
        RaiseDerived();
        EvaluateNotifications();
        TriggerAutoWriteIfReady();
        if (firstSettle) TriggerAutoDownloadIfNeeded();
    }

    /// <summary>Reads the stick's ledger and checks its files are still there: does it hold the target cycle?</summary>
    private void Inspect(USBStick stick)
    {
        // Canceling any earlier run means only the newest inspection of a stick can apply its
        // result, through the check below.
        CancelInspection(stick.Id);
        var cts = new CancellationTokenSource();
        _inspections[stick.Id] = cts;
        _stickInspection[stick.Id] = StickInspection.Inspecting;
        // Stored as _inspectionTarget so RefreshTiles can tell when the target has moved since
        // this run.
        var target = _inspectionTarget = AutoWriteTargetCycleId ?? EffectiveTargetCycleId;
        Task.Run(() =>
        {
            var ledger = StickLedger.Read(AppPaths.StickValidationFile(stick.Id));
            // Holding the cycle needs a readable ledger, a chart root on the stick and folder
            // contents that match the ledger.
            var holds = ledger is not null && UsbDetector.ChartRoot(stick) is { } root && ledger.MatchesFolder(root, cts.Token);
            Ui(() =>
            {
                // A superseded run, or one for a removed stick, drops its result; CancelInspection
                // has already removed its entry, so a newer run's entry stays.
                if (cts.IsCancellationRequested) return;
                _inspections.Remove(stick.Id);
                // LoadedCycleId records whichever cycle the stick holds, but completion needs the
                // target captured at start. For example, a ledger for cycle A while B is the
                // target gives LoadedCycleId A and NeedsLoad.
                stick.LoadedCycleId = holds ? ledger!.CycleId : null;
                stick.SyncComplete = holds && ledger!.CycleId == target;
                _stickInspection[stick.Id] = stick.SyncComplete ? StickInspection.UpToDate : StickInspection.NeedsLoad;
                RefreshTiles();
                EvaluateUpToDateNotification();
            });
        }, cts.Token);
    }

    private void CancelInspection(string stickId)
    {
        // Removal and cancel happen together, so a canceled source is never left in the map.
        if (_inspections.Remove(stickId, out var cts)) cts.Cancel();
    }

    public bool PrepareDrive(string root, VectorVendor vendor, out string error)
    {
        var ok = UsbDetector.Prepare(root, vendor, out error);
        if (ok) AppLogger.Shared.Ok($"Prepared {root} for {vendor}.");
        // Rescans whether or not preparing worked, so the stick and drive lists show the drive's
        // new state.
        _usb.Scan();
        return ok;
    }

    private void CheckStickAccess(string? stickId)
    {
        // An unknown or null id does nothing.
        if (_usb.Sticks.FirstOrDefault(s => s.Id == stickId) is not { } stick) return;
        if (UsbDetector.CanWrite(stick))
        {
            // Clearing both failure records lets the tile drop back from its failed state.
            _stickFailures.Remove(stick.Id);
            _failedStickIds.Remove(stick.Id);
            AppLogger.Shared.Ok($"{stick.LogName}: writing works again.");
        }
        else AppLogger.Shared.Warn($"{stick.LogName}: still can't write to this stick.");
        RefreshTiles();
    }

    private void EjectStick(string? stickId)
    {
        // No eject while the stick is being written.
        if (_usb.Sticks.FirstOrDefault(s => s.Id == stickId) is not { } stick || _syncingStickIds.Contains(stick.Id)) return;
        _ejecting.Add(stick.Id);
        _ejectErrors.Remove(stick.Id);
        RefreshTiles();
        Task.Run(() =>
        {
            var ok = UsbDetector.Eject(stick.VolumeRoot, out var error);
            Ui(() =>
            {
                _ejecting.Remove(stick.Id);
                if (!ok) _ejectErrors[stick.Id] = error;
                else AppLogger.Shared.Info($"{stick.LogName} ejected — safe to remove.");
                RefreshTiles();
            });
            // Runs on the worker thread after the UI update has been queued.
            if (ok) _usb.Scan();
        });
    }

    // ---- Fleet ---------------------------------------------------------------

    private string? _dropError;
    /// <summary>Why the last drag of a stick onto an aircraft didn't take.</summary>
    public string? DropError { get => _dropError; private set => Set(ref _dropError, value); }

    public void FleetModeDidToggle()
    {
        // Everything that depends on fleet mode is raised after the flip, then the tiles are
        // rebuilt.
        Fleet.Enabled = !Fleet.Enabled;
        AppLogger.Shared.Info($"Fleet mode {(Fleet.Enabled ? "on" : "off")}.");
        Raise(nameof(ShowGlobalActivationSection)); Raise(nameof(AccountsSectionTitle));
        Raise(nameof(ShowProductsSection)); Raise(nameof(ShowRegionsSection));
        Raise(nameof(ShowAccountCodesSection)); Raise(nameof(ShowNoActivationBanner));
        Raise(nameof(ShowSelectRegionsBanner)); Raise(nameof(SyncSummaryLine));
        RefreshTiles();
    }

    /// <summary>
    /// An unknown aircraft id gives a null plane, which SetAssignmentAsync reports as no longer in
    /// the fleet.
    /// </summary>
    public Task AssignStickToAircraftAsync(string stickId, Guid aircraftId) => SetAssignmentAsync(stickId, Fleet.Roster.FirstOrDefault(a => a.Id == aircraftId), true);

    public Task UnassignStickAsync(string stickId) => SetAssignmentAsync(stickId, null, false);

    private async Task SetAssignmentAsync(string stickId, Aircraft? plane, bool assigning)
    {
        var stick = _usb.Sticks.FirstOrDefault(s => s.Id == stickId);
        // The first failing check sets the message and null lets the change go ahead; unassigning
        // skips both aircraft checks.
        DropError = stick is null ? "That stick is no longer plugged in."
            : assigning && plane is null ? "That aircraft is no longer in the fleet."
            : assigning && !plane!.IsFilledIn ? "Fill in the aircraft's tail number and activation code first."
            : _syncingStickIds.Contains(stickId) ? "Wait for this stick to finish loading before moving it."
            : null;
        if (DropError is not null) return;
        try
        {
            // The roster is copied before the background write, which works on this copy.
            var roster = Fleet.Roster.ToList();
            // Only IO and access errors become a DropError; any other exception faults the
            // returned task.
            await Task.Run(() => FleetState.AssignMarker(stick!.VolumeRoot, plane, roster));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DropError = $"Couldn't mark the stick: {ex.Message}";
            return;
        }
        // A stick changing hands holds the cycle of its old aircraft, if any.
        stick!.SyncComplete = false;
        // Marked as needing a load without a new inspection, and the automatic write is re-checked
        // below.
        _stickInspection[stickId] = StickInspection.NeedsLoad;
        AppLogger.Shared.Info(plane is null ? $"{stick.LogName} unassigned." : $"{stick.LogName} assigned to {plane.TailNumber}.");
        RefreshTiles();
        TriggerAutoWriteIfReady();
    }

    private Aircraft? AssignedAircraftFor(USBStick stick) => FleetState.AssignedAircraft(stick.VolumeRoot, Fleet.Roster);

    private string? AssignedTailFor(USBStick stick) => AssignedAircraftFor(stick)?.TailNumber;

    public AircraftReadiness ReadinessFor(Aircraft a)
    {
        var sticks = _usb.Sticks.Where(s => AssignedAircraftFor(s)?.Id == a.Id).ToList();
        // No assigned sticks gives Empty; Ready needs every assigned stick complete; otherwise
        // Pending.
        return sticks.Count == 0 ? AircraftReadiness.Empty
            : sticks.All(s => s.SyncComplete) ? AircraftReadiness.Ready
            : AircraftReadiness.Pending;
    }
}
