/*
 * Builds the dashboard tile view models from the app state: one tile for the current cycle, one
 * for the next, and one per plugged-in stick. RefreshTiles is the single entry point. It updates
 * both cycle tiles and re-inspects valid sticks when the target cycle has moved since the last
 * inspection. It then syncs StickTiles with the USB stick list and raises the summary properties.
 * A cycle tile's state is picked from server reachability, the status, sync progress and
 * availability. Stick tiles read per-stick dictionaries keyed by stick Id: failures, write and
 * verify progress, and eject state. Incoming storage segments are cached per vector vendor.
 */
using System.Collections.ObjectModel;
using DorroRen.Models;
using DorroRen.Services;

namespace DorroRen.ViewModels;

// The tiles: the two cycles and one per stick.
public sealed partial class AppState : ObservableObject
{
    /// <summary>Chart cycles run 56 days; the next cycle's end is shown from its start.</summary>
    private const int CycleLengthDays = 56;

    /// <summary>
    /// Kept in step with _usb.Sticks by RefreshStickTiles: tiles are matched by StickId and updated
    /// in place, added for new sticks and removed for sticks that are gone.
    /// </summary>
    public ObservableCollection<StickTileViewModel> StickTiles { get; } = new();

    /// <summary>
    /// A null cycle never shows the action, and neither does the cycle that is syncing right now,
    /// whose tile shows progress instead.
    /// </summary>
    private bool ShowsDownloadAction(string? cycleId) =>
        cycleId is not null && IsCycleDownloadable(cycleId) && !(IsSyncing && _lastSyncCycle == cycleId);

    private void RefreshTiles()
    {
        // The current tile ends where the next cycle starts, when that is known; the next tile
        // gets null and falls back to start plus CycleLengthDays.
        RefreshCycleTile(CurrentCycle, _cycleStatus?.Current, _cycleStatus?.Next?.StartDate);
        RefreshCycleTile(NextCycle, _cycleStatus?.Next, null);
        // A stick is complete only against the target it was inspected for.
        if ((AutoWriteTargetCycleId ?? EffectiveTargetCycleId) != _inspectionTarget)
            foreach (var stick in _usb.Sticks.Where(s => s.IsValidFormat)) Inspect(stick);
        // Runs after any inspections have been started, so their stick tiles already read
        // Inspecting.
        RefreshStickTiles();
        Raise(nameof(SyncSummaryLine));
        Raise(nameof(DownloadFraction));
    }

    private void RefreshCycleTile(CycleTileViewModel tile, CycleStatusEntry? entry, string? endDate)
    {
        var cycle = entry?.Cycle;
        // True only while a sync is running and _lastSyncCycle is this tile's cycle; a null cycle
        // never counts.
        var syncingThis = IsSyncing && cycle is not null && _lastSyncCycle == cycle;
        tile.CycleIdText = cycle ?? "—";
        var start = entry?.StartDate ?? "";
        // The fallback applies only when no end date was passed and the start parses exactly as
        // yyyy-MM-dd; an empty or malformed start leaves endDate null, and "" goes to FormatDates.
        if (endDate is null && DateTime.TryParseExact(start, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var s))
            endDate = s.AddDays(CycleLengthDays).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        tile.DateRange = FormatDates(start, endDate ?? "");
        // Precedence, first match wins: an unreachable server; no entry (CheckingStatus until any
        // status has arrived, NotAvailable after); this cycle syncing (Preparing or Downloading by
        // phase); Publishing; not downloadable; already on this computer; otherwise Available.
        tile.State = _serverUnreachable ? CycleTileState.ServerUnreachable
            : entry is null ? (_cycleStatus is null ? CycleTileState.CheckingStatus : CycleTileState.NotAvailable)
            : syncingThis ? (SyncPhase == DownloadPhase.Preparing ? CycleTileState.Preparing : CycleTileState.Downloading)
            : entry.Availability == CycleAvailability.Publishing ? CycleTileState.Preparing
            : !CycleAvailabilityInfo.IsDownloadable(entry.Availability) ? CycleTileState.NotAvailable
            : _downloadedCycles.Contains(entry.Cycle ?? "") ? CycleTileState.DownloadedToComputer
            : CycleTileState.Available;
        tile.ShowAction = ShowsDownloadAction(cycle);
        tile.ShowDownload = tile.ShowAction;
        // The enabled state is the global CanStartDownload, the same for both tiles.
        tile.ActionEnabled = CanStartDownload;
        // A cycle that is already downloaded offers loading to a stick instead of downloading.
        tile.ActionText = cycle is not null && _downloadedCycles.Contains(cycle) ? "Load to USB Stick" : "Start Download";
        tile.BlockedReason = tile.ShowAction ? DownloadBlockedReason : null;
        // The badge marks the cycle pinned in settings, whatever its state.
        tile.BadgeText = cycle is not null && cycle == _settings.PinnedCycleId ? "SELECTED" : null;
        tile.BadgePulsing = syncingThis;
        // The progress fields below are written only while this tile's cycle syncs; otherwise they
        // keep their last values.
        if (!syncingThis) return;
        tile.PhaseText = SyncPhase.ToString();
        tile.DownloadFraction = DownloadFraction;
        tile.IsVerifyingCache = IsVerifyingCacheOnly;
        // Files skipped as already present count as done; for example, 40 completed and 10 skipped
        // of 120 gives "50 of 120 files".
        tile.VerifyCacheCountText = $"{_completedFiles + _skippedPaths.Count} of {_totalFiles} files";
        tile.SpeedText = FileNameFormatter.FormatMegabits(_downloadSpeed.CurrentSpeed());
        tile.TimeRemainingText = FileNameFormatter.FormatMinutesRemaining(_downloadEta.Seconds);
        // The warning shows only in Window disk mode; the empty string hides it.
        tile.LowSpaceWarning = _currentDiskMode == DiskMode.Window
            ? "Low disk space: charts stream to the USB sticks and only part of the cycle stays on this computer." : "";
    }

    private void RefreshStickTiles()
    {
        var sticks = _usb.Sticks;
        // Walks backwards so RemoveAt doesn't shift indices not yet visited; a tile is dropped
        // when no stick has its StickId.
        for (var i = StickTiles.Count - 1; i >= 0; i--)
            if (sticks.All(s => s.Id != StickTiles[i].StickId)) StickTiles.RemoveAt(i);
        foreach (var stick in sticks)
        {
            var tile = StickTiles.FirstOrDefault(t => t.StickId == stick.Id);
            if (tile is null) StickTiles.Add(tile = new StickTileViewModel { StickId = stick.Id, Stick = stick });
            // Reassigned on every pass so an existing tile points at the USBStick object now in
            // the list for that Id.
            tile.Stick = stick;
            UpdateStickTile(tile, stick);
        }
    }

    private void UpdateStickTile(StickTileViewModel tile, USBStick stick)
    {
        var id = stick.Id;
        var syncing = _syncingStickIds.Contains(id);
        // Null when no failure is recorded for this stick.
        var failure = _stickFailures.TryGetValue(id, out var f) ? f : (StickLoadFailure?)null;
        var hasSpace = StickHasSpace(stick);
        var inspection = _stickInspection.GetValueOrDefault(id);
        // A stick without a label shows only its volume root.
        tile.DisplayName = string.IsNullOrEmpty(stick.Label) ? stick.VolumeRoot : $"{stick.Label} ({stick.VolumeRoot})";
        tile.CapacityText = $"{FileNameFormatter.FormatBytes(stick.AvailableCapacity)} free of {FileNameFormatter.FormatBytes(stick.TotalCapacity)} · {stick.VectorVendor} · {stick.Format}";
        tile.TotalCapacity = stick.TotalCapacity;
        tile.ExistingBytesScanned = stick.ExistingBytesScanned;
        // A recorded baseline wins; otherwise it is the used bytes minus existing chart bytes,
        // floored at zero. For example, 10 GB used with 8 GB of charts gives 2 GB.
        tile.OtherUsed = _otherBaseline.TryGetValue(id, out var other) ? other : Math.Max(0, stick.UsedCapacity - stick.ExistingChartBytes);
        tile.Inspection = inspection;
        tile.SyncComplete = _completedStickIds.Contains(id) || stick.SyncComplete;
        // First match wins: wrong format, access denied, any other failure, loading, complete
        // (sync done or inspected up to date), short of space, then ready.
        tile.ReadinessWord = !stick.IsValidFormat ? "Wrong format"
            : failure == StickLoadFailure.AccessDenied ? "Needs permission"
            : failure is not null ? "Load failed"
            : syncing ? "Loading"
            : tile.SyncComplete || inspection == StickInspection.UpToDate ? "Complete"
            : !hasSpace ? "Needs space"
            : "Ready";
        tile.ShowFormatHelp = !stick.IsValidFormat;
        tile.NeedsPermission = failure == StickLoadFailure.AccessDenied;
        tile.Failed = failure is not null;
        tile.FailureTitle = failure?.Title() ?? "";
        tile.FailureAdvice = failure?.Advice() ?? "";
        // Both flags mean the stick waits for the current cycle; a recorded failure decides
        // whether the wait shows as a retry or as a queued load.
        tile.RetryQueued = failure is not null && _pendingCurrentCycleStickIds.Contains(id);
        tile.HasQueuedLoad = failure is null && _pendingCurrentCycleStickIds.Contains(id);
        // With no recorded join reason, GetValueOrDefault gives null and the parentheses come out
        // empty.
        tile.QueuedLoadText = tile.HasQueuedLoad ? $"Queued: loads when the running load ends ({_lastJoinFailReason.GetValueOrDefault(id)})." : "";
        tile.QueuedLoadIsWarning = tile.HasQueuedLoad && !hasSpace;
        tile.ShowSpaceFixButton = stick.IsValidFormat && !hasSpace && !syncing;
        tile.SpaceFixButtonText = "Choose fewer regions";
        tile.SpaceFixTarget = "regions";
        tile.IsWriting = syncing;
        var (written, total) = _writeBytes.GetValueOrDefault(id);
        // A zero total gives 0, and the fraction is capped at 1 if more bytes than expected are
        // reported.
        tile.WriteFraction = total > 0 ? Math.Min(1, (double)written / total) : 0;
        tile.CurrentLoadingFile = _writeDataset.GetValueOrDefault(id) ?? "";
        tile.WriteSpeedText = _writeSpeed.TryGetValue(id, out var speed) ? FileNameFormatter.FormatSpeed(speed) : "";
        tile.WriteEtaText = _writeEta.TryGetValue(id, out var eta) ? FileNameFormatter.FormatStickEta(eta.Seconds) : "";
        // Verifying needs both an active write and a verify entry; the fields below update only
        // when an entry exists and otherwise keep their old values.
        tile.IsVerifying = syncing && _verifyProgress.ContainsKey(id);
        if (_verifyProgress.TryGetValue(id, out var verify))
        {
            tile.VerifyFraction = verify.Fraction;
            tile.VerifyCounter = $"{verify.VerifiedFiles} of {verify.TotalFiles}";
            tile.VerifyCurrentFile = verify.FileName;
        }
        var summary = SyncTerminalCache.Summary?.UsbResults.FirstOrDefault(r => r.StickId == id);
        tile.CompletionSummary = summary is null ? "" : $"{summary.FilesWritten} file(s) written, {FileNameFormatter.FormatBytes(summary.BytesWritten)}";
        var target = EffectiveTargetCycleId;
        tile.ProjectedCycleId = target ?? "";
        tile.LoadCurrentEnabled = stick.IsValidFormat && target is not null && !syncing;
        tile.LoadCycleButtonText = target is null ? "Load Current Cycle" : $"Load Cycle {target}";
        tile.ShowManualLoadButton = AutomationMode == AutomationMode.Manual && !syncing && !tile.SyncComplete;
        // Falls back to the target when the stick's loaded cycle is unknown.
        tile.UpToDateText = tile.SyncComplete || inspection == StickInspection.UpToDate ? $"Holds cycle {stick.LoadedCycleId ?? target}." : "";
        // Auto-load text is built only for a valid, idle stick with no failure; the empty string
        // hides both the panel and the armed row.
        var autoText = stick.IsValidFormat && !syncing && failure is null ? AutoLoadReadyText(stick) : "";
        tile.AutoLoadText = autoText;
        tile.ShowAutoLoadPanel = autoText.Length > 0;
        tile.ShowAutoArmedRow = IsAutoLoadArmed && autoText.Length > 0;
        // A case-sensitive check on the built text.
        tile.AutoLoadTextEmphasizeLoad = autoText.Contains("Load");
        tile.ShowDragHandle = Fleet.Enabled;
        tile.CanEject = !syncing && !_ejecting.Contains(id);
        tile.IsEjecting = _ejecting.Contains(id);
        tile.EjectError = _ejectErrors.GetValueOrDefault(id) ?? "";
        InvalidateDerivedCachesIfStale();
        // The cache key is the vendor's string, or "" for a stick with no vendor.
        if (!_segmentsCache.TryGetValue(stick.VectorVendor?.ToString() ?? "", out var incoming))
        {
            // Files with no vendor count for every stick; the rest count only for a matching
            // vendor; bytes are summed per chart type.
            incoming = AllFilteredFiles().Where(x => x.VectorVendor is null || x.VectorVendor == stick.VectorVendor)
                .GroupBy(x => x.ChartType).Select(g => new StorageSegment { Type = g.Key, Bytes = g.Sum(x => x.SizeBytes) }).ToList();
            _segmentsCache[stick.VectorVendor?.ToString() ?? ""] = incoming;
        }
        tile.IncomingSegments = incoming;
        // Existing chart bytes count as free because the load replaces them. For example, 4 GB
        // free plus 6 GB of charts minus an 8 GB footprint gives 2 GB; the result can go negative.
        tile.FreeAfterLoad = stick.AvailableCapacity + stick.ExistingChartBytes - ExactStickFootprint(stick);
    }
}
