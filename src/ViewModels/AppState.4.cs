/*
 * Starts the app from server state and launches sync runs. BootstrapAsync reads the cycle status
 * and then does one of three things: drops the session while no cycle is served, reuses a cached
 * session that still matches, or fetches a new one with the activation code. StartSyncAsync is the
 * gate to a download. It resolves the target cycle, refreshes the session if needed and credits
 * bytes already cached. It then makes room on disk, filters the USB sticks and builds a disk plan.
 * Only then does it hand the run to PerformSyncAsync on a background task. Both methods pass their
 * changes to _session and the tiles through the Ui/UiSync helpers.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using DorroRen.Backup;
using DorroRen.Models;
using DorroRen.Services;
using Application = System.Windows.Application;

namespace DorroRen.ViewModels;

public sealed partial class AppState : ObservableObject
{
    // ===== Startup ===========================================================

    private async Task BootstrapAsync()
    {
        // The outer catch logs any failure and clears IsVerifying, so bootstrap never throws back
        // to its caller.
        try
        {
            var status = await _api.GetCycleStatusAsync(_settings.ActivationCode, CancellationToken.None).ConfigureAwait(false);
            // A null status counts as the server being unreachable; servedId is then null as well.
            if (status is not null) Ui(() => { _cycleStatus = status; RefreshTiles(); }); else Ui(MarkServerUnreachable);
            var servedId = status?.ServedCycleId;

            // The server answered but serves no cycle, so no session is kept until one is
            // published.
            if (status is not null && servedId is null)
            {
                // No ready cycle — publication may still be in progress.
                AppLogger.Shared.Info($"No cycle available for download yet (current={status.Current?.Availability.DisplayLabel()}); awaiting publication");
                // Both the on-disk cache and the in-memory session are dropped, so a session for
                // an older cycle is never shown as current.
                ClearSessionCache();
                Ui(() => { _session = null; RaiseAccount(); RefreshTiles(); });
                _poller.Start();   // keep watching until a cycle's assets go live
                return;
            }

            var cached = LoadCachedSession();
            // A cached session is reused only if its URLs are still valid and it matches the
            // served cycle. It also qualifies when the server was unreachable and servedId is
            // null. Example: cached cycle 2401 while 2402 is served falls through to a fresh
            // fetch.
            if (cached is not null && (servedId is null || cached.CycleId == servedId) && cached.AreURLsValid)
            {
                Ui(() => { _session = cached; RaiseAccount(); RefreshTiles(); });
                _poller.Start();
                // Only this cached path checks for an automatic download here.
                Ui(() => TriggerAutoDownloadIfNeeded());
                return;
            }
            // With no activation code, bootstrap ends with no session and the poller is not
            // started.
            if (!string.IsNullOrEmpty(_settings.ActivationCode))
            {
                Ui(() => IsVerifying = true);
                try
                {
                    // servedId can be null here when the status call failed; the request is still
                    // made for it.
                    var session = await _api.GetCustomerAsync(_settings.ActivationCode, servedId, CancellationToken.None).ConfigureAwait(false);
                    SaveSessionCache(session);
                    Ui(() => { _session = session; RaiseAccount(); RefreshTiles(); });
                    // The poller starts only after a successful fetch. A ServerApiException skips
                    // it, and other exceptions reach the outer catch.
                    _poller.Start();
                }
                catch (ServerApiException ex)
                {
                    Ui(() => IsVerifying = false);
                    AppLogger.Shared.Warn($"Bootstrap error: {ex.Message}");
                }
                finally
                {
                    // The finally block clears the flag on success too, not just after the handled
                    // error.
                    Ui(() => IsVerifying = false);
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.Shared.Warn($"Bootstrap failed: {ex.Message}");
            Ui(() => IsVerifying = false);
        }
    }

    // ===== Sync lifecycle ====================================================

    private async Task<SyncStart> StartSyncAsync(CycleSelection selection, List<USBStick>? sticks = null, bool isAutoRetry = false)
    {
        // The "is a run already starting?" check and the claim below are
        // synchronous — no awaits — so they can't be interleaved by a
        // concurrent invocation. _isStartingSync keeps a second click (or a
        // server poll) from slipping in while the pre-flight below is still
        // awaiting.
        if (IsSyncing || _isStartingSync)
        {
            AppLogger.Shared.Warn("Ignored a duplicate sync start — a run is already in progress");
            return SyncStart.Busy;
        }
        _isStartingSync = true;
        // A start that is not an automatic retry clears _autoRetriedThisSession; retries leave it
        // as it is.
        if (!isAutoRetry) _autoRetriedThisSession = false;

        // Every return below, and any exception, passes through the finally block, which releases
        // _isStartingSync and raises the derived properties.
        try
        {
        // Pre-flight: re-resolve the target from the latest server status.
        var target = selection switch
        {
            CycleSelection.Served => _fleetPassKeyPaths is not null ? _session?.CycleId : EffectiveTargetCycleId,
            CycleSelection.Next => NextCycleDownloadable ? NextCycleId : null,
            CycleSelection.Current => CurrentCycleDownloadable ? CurrentCycleId : null,
            _ => null
        };
        // The target is recorded even when it is null.
        _lastSyncCycle = target;
        if (target is null)
        {
            SyncError = "No cycle is available for download yet. Please check back shortly.";
            AppLogger.Shared.Warn($"StartSyncAsync: no target cycle resolved ({selection}, fleet={_fleetPassKeyPaths is not null}) — {SyncError}");
            return SyncStart.NotPossible;
        }
        var session = _session;
        // A session is fetched when none exists, when it belongs to another cycle, or when its
        // URLs have expired.
        if (session is null || session.CycleId != target || !session.AreURLsValid)
        {
            try
            {
                session = await _api.GetCustomerAsync(_settings.ActivationCode, target, CancellationToken.None).ConfigureAwait(false);
                // Only Served selections install the fetched session into _session. A Next or
                // Current selection uses it for this run alone.
                if (selection == CycleSelection.Served)
                {
                    // Fleet passes never persist their (post-fleet) session
                    // over the user's own cached one, whichever cycle the
                    // pass targets.
                    if (_fleetPassKeyPaths is null) SaveSessionCache(session);
                    var applied = session;
                    UiSync(() => { _session = applied; RaiseAccount(); });
                }
            }
            catch (ServerApiException ex)
            {
                // `session` still holds the earlier value, because the await threw before the
                // assignment. So a non-null session means a stale session existed and the failure
                // is treated as a connection problem.
                SyncError = session is null
                    ? "No active session. Please verify your activation code."
                    : "Couldn't reach the server. Check your connection and try again.";
                AppLogger.Shared.Warn($"StartSyncAsync: GetCustomerAsync({target}) failed for {MaskCode(_settings.ActivationCode)} (fleet={_fleetPassKeyPaths is not null}): {ex.Message}");
                return SyncStart.NotPossible;
            }
        }
        if (_settings.SelectedRegions.Count == 0)
        {
            SyncError = "Select at least one region in Settings.";
            return SyncStart.NotPossible;
        }
        // `session` is non-null here: either the existing session passed the check, or the fetch
        // assigned one.
        await EnsureDigestsAsync(session!).ConfigureAwait(false);
        var estimate = EstimatedDownloadSize;

        // Credit what's already local before anyone walks into a "not enough
        // space" error: any part of the cache folder that is already exactly
        // right for this cycle needs nothing more, so it must never count as
        // something the loader has to get.
        var verifiedBytes = Math.Min(await Task.Run(() => VerifyAndPrepareCache(target)).ConfigureAwait(false), estimate);
        var bytesStillNeeded = Math.Max(0, estimate - verifiedBytes);

        // A small margin over the pure shortfall absorbs anything the size
        // guesswork gets wrong — over-estimating is always the safe direction.
        var safetyMargin = bytesStillNeeded / 10;
        var diskSafetyMargin = bytesStillNeeded + safetyMargin;
        // When the free space is unknown it is treated as unlimited, so no purge happens and
        // planning is not blocked by it.
        var freeBytes = DiskSpace.FreeBytesForCacheVolume() ?? long.MaxValue;
        if (verifiedBytes > 0)
            AppLogger.Shared.Info($"Pre-flight: {FileNameFormatter.FormatBytes(verifiedBytes)} of cycle {target} " +
                                  $"is already downloaded; need room for {FileNameFormatter.FormatBytes(bytesStillNeeded)} more.");

        // Relieve PC-disk pressure before planning: if what's left of the cycle
        // doesn't fit on this volume, evict cycles you're not flying.
        if (bytesStillNeeded > 0 && freeBytes < diskSafetyMargin)
            freeBytes = PurgeToMakeRoom(target, diskSafetyMargin, freeBytes);

        // Only valid-format USB sticks with room for their footprint take
        // part in this load; the rest are logged and dropped.
        var activeSticks = (sticks ?? _usb.Sticks.ToList()).Where(s => s.IsValidFormat).ToList();
        if (activeSticks.Count > 0)
            _usb.RefreshedAvailableCapacity(activeSticks.Select(s => s.Id));
        if (activeSticks.Count > 0)
        {
            var unusable = activeSticks.Where(s => !StickHasSpaceFresh(s)).ToList();
            foreach (var s in unusable)
            {
                var footprint = ExactStickFootprint(s);
                AppLogger.Shared.Warn($"{s.LogName}: not part of this load — not enough space: {FileNameFormatter.FormatBytes(s.AvailableCapacity)} free plus {FileNameFormatter.FormatBytes(s.ExistingChartBytes)} reclaimable, " +
                                      $"against a {FileNameFormatter.FormatBytes(footprint)} footprint.");
            }
            activeSticks = activeSticks.Except(unusable).ToList();
        }
        var candidateSticks = activeSticks;

        // A cycle without a digest passes null to DistinctChartFiles.
        var digest = _digests.TryGetValue(target!, out var d) ? d : null;
        var vectors = _cycleStatus?.VectorURLs(target!) ?? new List<(VectorVendor, string)>();
        var parseSession = session!;
        var regions = _settings.SelectedRegions;
        var products = _settings.SelectedProducts;
        var filtered = await Task.Run(() => DistinctChartFiles(
            target!, digest, vectors, parseSession.ActiveAccessories, regions, products)).ConfigureAwait(false);

        var plan = BuildDiskPlan(freeBytes, diskSafetyMargin, estimate, filtered, candidateSticks.Count);
        // A null plan means nothing fits. The target is still recorded as ready for streaming, so
        // the ready notification can offer it.
        if (plan is null)
        {
            SyncError = $"Not enough disk space to download. Need about {FileNameFormatter.FormatBytes(bytesStillNeeded)}, {FileNameFormatter.FormatBytes(freeBytes)} available. Free up space on your PC, or insert a USB stick to stream charts straight to it.";
            AppLogger.Shared.Warn(SyncError);
            _streamingReadyCycleId = target;
            Ui(EvaluateReadyNotification);
            return SyncStart.NotPossible;
        }
        _currentDiskMode = plan.Mode;
        AppLogger.Shared.Info($"Disk mode: {plan.Mode} ({candidateSticks.Count} stick(s) targeted, {FileNameFormatter.FormatBytes(freeBytes)} free)");
        // In any mode other than Skip the cycle is no longer fully local. Remove returns true only
        // if the cycle was listed, so the tiles refresh only on a real change.
        if (plan.Mode is not DiskMode.Skip && !string.IsNullOrEmpty(target) &&
            _downloadedCycles.Remove(target))
        {
            AppLogger.Shared.Info($"Cycle {target} is no longer fully on this computer ({plan.Mode} mode).");
            Ui(RefreshTiles);
        }
        Ui(SyncTerminalCache.Reset);

        // Regions are sorted for a stable order, and an estimate of 0 is reported as an unknown
        // total.
        var run = new SyncSession
        {
            ActivationCode = _settings.ActivationCode,
            CycleId = target!,
            Sku = session!.Sku,
            Regions = _settings.SelectedRegions.OrderBy(x => x).ToList(),
            TotalFiles = filtered.Count,
            TotalBytes = estimate > 0 ? estimate : (long?)null,
        };
        _runSession = run;
        _telemetry.DownloadStarted(run, filtered.Count, run.TotalBytes);

        // These locals freeze the session, sticks, plan and fleet paths for the background run, so
        // later changes to the fields don't reach it.
        var runSession = session!;
        var runSticks = candidateSticks;
        var runPlan = plan;
        var runFleetKeyPaths = _fleetPassKeyPaths;
        var runFleetChartPaths = _fleetPassChartPaths;

        UiSync(ResetRunState);
        // The generation is bumped before the task starts, so the new run gets the new value.
        _syncGeneration++;
        // The task is not awaited; the caller gets Started as soon as the run is queued.
        _syncTask = Task.Run(() => PerformSyncAsync(run, runSession, filtered, runSticks, estimate, runPlan, runFleetKeyPaths, runFleetChartPaths));
        return SyncStart.Started;
        }
        finally
        {
            _isStartingSync = false;
            RaiseDerived();
        }
    }

    /// <summary>
    /// Busy means another run is starting or active; NotPossible means a pre-flight check failed
    /// and SyncError usually says why.
    /// </summary>
    private enum SyncStart { Started, Busy, NotPossible }
}
