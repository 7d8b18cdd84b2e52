using System.IO;
using System.Text.Json;
using DorroRen.Models;
using DorroRen.Services;
using Settings = DorroRen.Services.AppSettings;

namespace DorroRen.ViewModels;

/// <summary>
/// The app's central state: drives scheduled and fleet downloads, presents homepage status, and handles
/// USB notifications.
/// </summary>
public sealed partial class AppState : ObservableObject
{
    // MARK: Run state housekeeping

    /// <summary>
    /// Resets in-progress run state without deleting files or catalog caches:
    /// resets phase, timers, progress and tiles, and clears the sync tracking sets.
    /// </summary>
    private void ResetRunState()
    {
        SyncPhase = DownloadPhase.Idle;
        // Only run-tracking state is cleared here. Downloaded files, catalog caches and
        // notification flags are kept.
        _writeBytes.Clear(); _writeFiles.Clear(); _writeSpeed.Clear(); _verifyProgress.Clear();
        _writeDataset.Clear(); _failedStickIds.Clear(); _stickFailures.Clear(); _syncingStickIds.Clear();
        _otherBaseline.Clear(); _writeEta.Clear(); _completedStickIds.Clear();
        _transferredBytes = 0; _downloadedBytesTotal = 0; _downloadBytesByPath.Clear(); _lastSeen.Clear(); _totalBytes = 0;
        _completedFiles = 0; _totalFiles = 0; _skippedPaths.Clear(); _failedFiles.Clear();
        _currentDownloadPath = null; _downloadEta.Reset(); _downloadSpeed.Clear();
        SyncError = null;
        RefreshTiles();
        RaiseDerived();
    }

    // MARK: Auto-download

    private void TriggerAutoDownloadIfNeeded(bool isAutoRetry = false)
    {
        // Scheduled mode only.
        if (AutomationMode != AutomationMode.Automatic || IsSyncing) return;
        // Don't act on a USB snapshot the scan queue hasn't confirmed yet — only load a stick once the device list
        // is complete, or on a USB event made after startup.
        if (!_usbSettled) return;
        // Fleet mode hands the work to the fleet pass.
        if (Fleet.Enabled)
        {
            StartFleetSyncAsync(null);
            return;
        }

        if (_session == null) return;
        // Pass null, meaning the default stick set, only when a stick can take a write now.
        // Otherwise an empty list makes the run download only.
        if (AutoWriteTargetCycleId != null && _usb.Sticks.Any(s => s.IsValidFormat && StickHasSpace(s)))
            StartSyncAsync(CycleSelection.Served, null, isAutoRetry);
        else
            StartSyncAsync(CycleSelection.Served, new List<USBStick>(), isAutoRetry);
    }

    /// <summary>
    /// If a usable session's cycle is already on disk but a stick is waiting, load it without re-downloading.
    /// </summary>
    private void TriggerAutoWriteIfReady()
    {
        if (IsSyncing) return;
        // Only count sticks that actually have room — one with no free space shouldn't keep us on a "load stick"
        // loop; its badge tells the customer to make room.
        if (!_usb.Sticks.Any(s => s.IsValidFormat && StickHasSpace(s))) return;
        // Fleet mode hands the work to the fleet pass.
        if (Fleet.Enabled)
        {
            StartFleetSyncAsync(null);
            return;
        }
        var target = AutoWriteTargetCycleId; if (target == null || _session == null) return;
        Task.Run(() =>
        {
            var cache = AppPaths.CycleCacheDir(target);
            var files = AllFilteredFiles();
            // Auto-write needs every filtered file already in the cycle cache. An empty file list
            // also counts as not ready.
            if (files.Count <= 0 || !files.All(f => File.Exists(Path.Combine(cache, f.RelativePath.Replace('/', Path.DirectorySeparatorChar)))))
                return;
            // The disk check runs off the UI thread, while the sync itself is started back on it.
            Ui(() =>
            {
                StartSyncAsync(CycleSelection.Served, null);
            });
        });
    }

    /// <summary>
    /// The human date the app already knows for a cycle — from the session, else the cycle-status feed. Null when unknown.
    /// </summary>
    private string? EffectiveLabel(string? cycleId)
    {
        string? iso = null;
        var s = _session;
        if (s != null)
        {
            // The session's dates are checked before the cycle-status feed. The feed is consulted
            // only when the session gave no date or an empty one.
            if (cycleId == s.CycleId) iso = s.CycleStart;
            else if (cycleId == s.NextCycleId) iso = s.NextCycleStart;
        }
        if (string.IsNullOrEmpty(iso))
        {
            if (_cycleStatus?.Current?.Cycle == cycleId) iso = _cycleStatus.Current.StartDate;
            else if (_cycleStatus?.Next?.Cycle == cycleId) iso = _cycleStatus.Next.StartDate;
        }
        if (string.IsNullOrEmpty(iso)) return null;
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Only an exact "yyyy-MM-dd" date is accepted. Any other form yields null, so the notice
        // simply leaves the date out.
        if (!DateTime.TryParseExact(iso, "yyyy-MM-dd", inv, System.Globalization.DateTimeStyles.None, out var dt)) return null;
        return dt.ToString("dddd, MMMM d, yyyy", inv); // "Thursday, June 4, 2026" — the editions' effective date
    }

    private void EvaluateReadyNotification()
    {
        bool desktop = _settings.NotifyCycleReadyDesktop, email = _settings.NotifyCycleReadyEmail;
        if (!desktop && !email) return;

        // Only the "copies are now on disk" event: no stick is waiting. If a stick is waiting the normal
        // load prompt covers it, and the right time to announce is when that stick finishes loading.
        if (_usb.Sticks.Count > 0) return;
        // Only when the session allows downloading the target cycle.
        if (!AnyCycleDownloadable) return;
        var target = EffectiveTargetCycleId; if (target == null) return;

        // Had this cycle already announced?
        if (_settings.NotifiedReadyCycleId == target) return;

        // Only after actually downloading it — seeing the status page isn't a download.
        bool onDisk = _downloadedCycles.Contains(target);
        // Streaming this cycle is ready the moment the session is loaded — there's no download for it.
        bool streaming = _streamingReadyCycleId == target;
        // In Manual mode the notice may fire without a download. Otherwise the cycle must be on
        // disk or streamable.
        if (!(onDisk || streaming || AutomationMode == AutomationMode.Manual)) return;

        bool streamOnly = streaming && !onDisk;
        string when = EffectiveLabel(target) is { } d ? $", effective {d}," : "";
        var body = streamOnly
            ? $"Cycle {target}{when} is ready to stream. Insert your USB stick to load it."
            : $"Cycle {target}{when} has downloaded and is ready. Insert your USB stick to load it.";

        // The cycle is recorded before sending, so a throwing notifier can't cause repeated
        // announcements for the same cycle.
        _settings.NotifiedReadyCycleId = target;
        if (desktop) DesktopNotifier.Shared.Show($"New charts ready", body);
        if (email)
        {
            _telemetry.CycleReadyNoStick(
                _settings.ActivationCode, target, _session?.Sku ?? "",
                _settings.SelectedRegions.OrderBy(x => x).ToList(), streamOnly, EffectiveLabel(target));
        }
        AppLogger.Shared.Info($"Cycle-ready notification for {target} (streamOnly={streamOnly}, desktop={desktop}, email={email})");
    }

    private void EvaluateUpToDateNotification()
    {
        bool desktop = _settings.NotifyUpToDateDesktop, email = _settings.NotifyUpToDateEmail;
        if (!desktop && !email) return; // nothing to notify for, so don't track

        var target = EffectiveTargetCycleId; if (target == null) return;

        // Every formatted stick on the rail counts, so a fresh plug-in of another stick
        // gets its own notification instead of being fenced off by an earlier round's flag.
        var valid = _usb.Sticks.Where(s => s.IsValidFormat).ToList();
        if (valid.Count == 0) return;
        if (!valid.All(s => _stickInspection.TryGetValue(s.Id, out var st) && st == StickInspection.UpToDate)) return;

        // The stick ids are sorted case-insensitively, so the same set of sticks gives the same
        // signature whatever order they were scanned in.
        var stickIds = valid.Select(s => s.Id).OrderBy(x => x, StringComparer.OrdinalIgnoreCase);
        var signature = $"{target}|{string.Join(",", stickIds)}";
        // The same cycle with the same sticks notifies only once. Adding or swapping a stick
        // changes the signature and allows a new notice.
        if (_settings.NotifiedUpToDateSignature == signature) return;
        _settings.NotifiedUpToDateSignature = signature;

        string when = EffectiveLabel(target) is { } d ? $", effective {d}" : "";
        int n = valid.Count;
        var body = n == 1
            ? $"Your USB stick is up to date for cycle {target}{when}."
            : $"All {n} USB sticks are up to date for cycle {target}{when}.";

        if (desktop) DesktopNotifier.Shared.Show($"USB sticks up to date", body);
        if (email)
        {
            _telemetry.SticksAllUpToDate(
                _settings.ActivationCode, target, _session?.Sku ?? "",
                _settings.SelectedRegions.OrderBy(x => x).ToList(),
                n, EffectiveLabel(target));
        }
        AppLogger.Shared.Info($"Up-to-date notification for {target} ({n} stick(s), desktop={desktop}, email={email})");
    }

    private void EvaluateNotifications()
    {
        EvaluateReadyNotification();
        EvaluateUpToDateNotification();
    }

    // MARK: Aircraft actions

    /// <summary>
    /// Loads an aircraft's stick now, overriding its scheduled run for this plug-in.
    /// </summary>
    private void LoadServedCycle(string? stickId)
    {
        if (stickId == null) return;
        var stick = _usb.Sticks.FirstOrDefault(s => s.Id == stickId);
        if (stick == null || !stick.IsValidFormat) return;
        var target = EffectiveTargetCycleId; if (target == null) return;

        if (IsSyncing)
        {
            // W-15: bring the disk badge current first — the top stick may be mid-format, and an in-progress-
            // sync give-back must not disagree with what the card says.
            _usb.RefreshedAvailableCapacity([stickId]);
            // Joining mid-pass works only when the running pass is for the same cycle the stick
            // needs.
            bool canJoinNow = _lastSyncCycle == target;
            bool haveSpace = StickHasSpace(stick);
            var joinReason = "";
            // Give the stick straight to the worker, which writes it as soon as it's downloaded — not at the end of
            // the pass.
            if (canJoinNow && haveSpace && _engine.AttachStick(stick, target, out joinReason))
            {
                _pendingCurrentCycleStickIds.Remove(stickId);
                _syncingStickIds.Add(stickId);
                CancelInspection(stickId);
                _stickInspection.Remove(stickId);
                _completedStickIds.Remove(stickId); _failedStickIds.Remove(stickId);
                _stickFailures.Remove(stickId);
                _writeEta.Remove(stickId);
                // The seeded baseline is the stick's non-chart usage, clamped at 0, the same rule
                // PerformSyncAsync uses.
                _otherBaseline[stickId] = Math.Max(0, stick.UsedCapacity - stick.ExistingChartBytes);
                RefreshTiles();
                return;
            }
            var why = !canJoinNow ? $"in-progress sync is for cycle {_lastSyncCycle ?? "?"}, not {target}"
                    : !haveSpace ? "stick doesn't have enough free space"
                    : joinReason;
            // A join failure is logged only when the reason changes, so repeated button presses
            // don't flood the log.
            if (!_lastJoinFailReason.TryGetValue(stickId, out var lastWhy) || lastWhy != why)
            {
                _lastJoinFailReason[stickId] = why;
                AppLogger.Shared.Info($"{stick.LogName}: couldn't join the in-progress sync, queued instead — {why}");
            }
            // A stick that couldn't join is queued only once, even if the button is pressed again.
            if (!_pendingCurrentCycleStickIds.Contains(stickId)) _pendingCurrentCycleStickIds.Add(stickId);
            RefreshTiles();
        }
        else
            StartSyncAsync(CycleSelection.Served, new List<USBStick> { stick });
    }

    /// <summary>
    /// Retries an aircraft's last cycle once it has free space again.
    /// </summary>
    private void RetryStick(string? stickId)
    {
        if (stickId == null) return;
        var stick = _usb.Sticks.FirstOrDefault(s => s.Id == stickId);
        if (stick == null) return;

        if (IsSyncing)
        {
            // W-15: same freshness rule as LoadServedCycle — the space check below must trust the badge.
            _usb.RefreshedAvailableCapacity([stickId]);
            bool haveSpace = StickHasSpace(stick);
            var joinReason = "";
            // Same as LoadServedCycle — give it straight to the worker so it lands as soon as its last cycle is
            // downloaded.
            if (_lastSyncCycle != null && haveSpace && _engine.AttachStick(stick, _lastSyncCycle, out joinReason))
            {
                _failedStickIds.Remove(stickId); _stickFailures.Remove(stickId); SyncError = null;
                _syncingStickIds.Add(stickId);
                CancelInspection(stickId);
                _stickInspection.Remove(stickId);
                _completedStickIds.Remove(stickId); _writeEta.Remove(stickId);
                _otherBaseline[stickId] = Math.Max(0, stick.UsedCapacity - stick.ExistingChartBytes);
                RefreshTiles();
                return;
            }
            var why = _lastSyncCycle == null ? "no active cycle to attach to" : !haveSpace ? "stick doesn't have enough free space" : joinReason;
            if (!_lastJoinFailReason.TryGetValue(stickId, out var lastWhy) || lastWhy != why)
            {
                _lastJoinFailReason[stickId] = why;
                AppLogger.Shared.Info($"{stick.LogName}: couldn't retry yet, queued instead — {why}");
            }
            if (!_pendingCurrentCycleStickIds.Contains(stickId)) _pendingCurrentCycleStickIds.Add(stickId);
            RefreshTiles(); // W-17: every button-press or Retry path ends with the badge reflecting what's about to happen.
        }
        else
        {
            _failedStickIds.Remove(stickId); _stickFailures.Remove(stickId); SyncError = null;
            // Retry at whatever selection ran last.
            var selection = _lastSyncCycle == CurrentCycleId ? CycleSelection.Served
                          : _lastSyncCycle == NextCycleId ? CycleSelection.Next : CycleSelection.Previous;
            StartSyncAsync(selection, new List<USBStick> { stick });
        }
    }

    // MARK: Fleet mode

    /// <summary>
    /// Fleet mode: load every assigned stick that isn't complete, one pass per code pair, then restore the
    /// code, regions, products and session that were active before.
    /// </summary>
    public async Task StartFleetSyncAsync(List<USBStick>? sticks = null)
    {
        // Only one fleet pass at a time. It also steps aside while a normal sync is running or
        // starting, so two passes never fight over the settings they rewrite.
        if (_fleetSyncInFlight || !Fleet.Enabled || IsSyncing || _isStartingSync) return;
        _fleetSyncInFlight = true;
        // These four values are captured before any pair overwrites them, because the finally
        // block restores exactly these.
        var savedCode = _settings.ActivationCode;
        var savedSession = _session;
        var savedRegions = _settings.SelectedRegions;
        var savedProducts = _settings.SelectedProducts;
        try
        {
            var pool = sticks ?? _usb.Sticks.Where(s => s.IsValidFormat).ToList();
            // Sticks already marked complete are left out, so a stick holding the current cycle is
            // never rewritten.
            var todo = pool.Where(s => !s.SyncComplete).ToList();
            var byCountryCode = new Dictionary<(string? CountryCode, string DomainCode), List<USBStick>>();
            foreach (var stick in todo)
            {
                var a = AssignedAircraftFor(stick);
                if (a == null || !Fleet.CanLoad(a)) continue;
                // A stick goes into every pair its aircraft lists, so it can be loaded by more
                // than one pass.
                foreach (var key in Fleet.CountryCodes(a))
                {
                    if (!byCountryCode.TryGetValue(key, out var list)) byCountryCode[key] = list = new List<USBStick>();
                    list.Add(stick);
                }
            }
            // With nothing to load the method returns early, but the finally block still runs and
            // reapplies the saved session.
            if (byCountryCode.Count == 0) return;

            // Refreshes any pair whose cached session is stale, so the passes below are filtered by what
            // each pair is actually entitled to.
            await Fleet.RefreshStaleSessionsAsync().ConfigureAwait(false);

            foreach (var ((countryCode, code), passSticks) in byCountryCode)
            {
                // Everything a call reads through SettingsStore, pointed at this pair's own account first. Every
                // exit — success, Busy, an error, or an exception — passes back through the finally below.
                if (Fleet.Sessions.TryGetValue(code, out var session) && AssignedAircraftFor(passSticks[0]) is { } a)
                {
                    _settings.SelectedRegions = new List<string>(a.Regions);
                    _settings.SelectedProducts = new List<string>(a.Products);
                    _settings.ActivationCode = code;
                    UiSync(() => ApplySession(session));

                    // The pair's own pass keys, so a stick whose key file was last written by a different
                    // account gets rewritten.
                    var m = _digests.TryGetValue(session.CycleId, out var dm) ? dm : null;
                    var keyFile = string.IsNullOrEmpty(session.SignedURLs.Key) ? null
                        : URLPathParser.ParseChartFile(session.SignedURLs.Key, "", ChartType.KeyFile, digests: m);
                    // Every stick in the pass gets an entry, an empty set when the session has no
                    // key URL, so lookups by stick id never miss.
                    _fleetPassKeyPaths = keyFile == null
                        ? passSticks.ToDictionary(s => s.Id, _ => new HashSet<string>())
                        : passSticks.ToDictionary(s => s.Id, _ => new HashSet<string> { keyFile.RelativePath });
                    _fleetPassChartPaths = null;

                    AppLogger.Shared.Info($"Fleet pass: {countryCode} / {MaskCode(code)} — {passSticks.Count} stick(s)");
                    // StartSyncAsync can say Busy while an earlier pass is still winding down, so wait for it to
                    // go quiet and try again a few times.
                    var started = SyncStart.Busy;
                    // At most 5 attempts. Each waits for any running sync to go idle, polling
                    // every 200 ms, then backs off 500 ms after another Busy.
                    for (int attempt = 0; attempt < 5 && started == SyncStart.Busy; attempt++)
                    {
                        while (IsSyncing || _isStartingSync) await Task.Delay(200).ConfigureAwait(false);
                        started = await StartSyncAsync(CycleSelection.Served, passSticks).ConfigureAwait(false);
                        if (started == SyncStart.Busy) await Task.Delay(500).ConfigureAwait(false);
                    }
                    // Any result other than Started, including a final Busy, abandons this pair
                    // and moves on to the next.
                    if (started != SyncStart.Started)
                    {
                        AppLogger.Shared.Error($"Fleet pass for {MaskCode(code)} never started ({started}) — {passSticks.Count} stick(s) for this aircraft were NOT loaded and still hold whatever was on them before.");
                        continue;
                    }
                    // Wait for the pass that actually started to finish before moving on to the next pair.
                    var t = _syncTask;
                    if (t != null) await t.ConfigureAwait(false);
                    while (IsSyncing || _isStartingSync) await Task.Delay(200).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            // The pair pointing SettingsStore at itself never outlives this method.
            _fleetPassKeyPaths = null;
            _fleetPassChartPaths = null;
            _settings.SelectedRegions = savedRegions;
            _settings.SelectedProducts = savedProducts;
            _settings.ActivationCode = savedCode;
            // If no session was active before, the last pair's session stays applied, while code,
            // regions and products are still restored.
            if (savedSession != null)
            {
                SaveSessionCache(savedSession);
                UiSync(() => ApplySession(savedSession));
            }
            // The in-flight flag is cleared last, so a new fleet pass can't start while settings
            // are still being restored.
            _fleetSyncInFlight = false;
        }
    }

    /// <summary>
    /// Whether the stick, as currently scanned, has enough space.
    /// </summary>
    private bool StickHasSpaceFresh(USBStick s)
    {
        var fresh = _usb.Sticks.FirstOrDefault(x => x.Id == s.Id);
        // A stick no longer in the scan counts as having no space.
        return fresh != null && StickHasSpace(fresh);
    }

    /// <summary>
    /// The background download + write pass for the pass the caller already prepared (plan, selection, stick list).
    /// </summary>
    private async Task PerformSyncAsync(DorroRen.Models.SyncSession run, DorroRen.Models.CustomerSession session, List<ChartFile> files, List<USBStick> sticks, long estimate, DiskPlan plan, Dictionary<string, HashSet<string>>? fleetKeyPaths = null, Dictionary<string, HashSet<string>>? fleetChartPaths = null)
    {
        // HandleEngineUpdate rejects updates from any other generation, so even one callback straggling past
        // the end of this pass can't repaint the "downloading" phase and zero the byte counters mid-upload.
        int generation = _syncGeneration;
        var targetVendors = sticks.Select(s => s.VectorVendor).OfType<VectorVendor>().ToHashSet();
        var downloads = files.Where(f => f.ChartType != ChartType.VectorData || sticks.Count == 0 || f.VectorVendor is { } v && targetVendors.Contains(v)).ToList();
        int downloadFileCount = downloads.Count;
        // Actual per-file sizes when known — they can land above the estimate.
        long actualTotal = downloads.Sum(f => f.SizeBytes);
        // The bar's total is the larger of the actual sizes and the estimate. With 0 known sizes
        // it falls back to the estimate alone. Example: sizes summing to 900 MB against a 1 GB
        // estimate give a 1 GB total, and 1.2 GB of sizes gives 1.2 GB.
        long progressTotal = actualTotal > 0 ? Math.Max(actualTotal, estimate) : estimate;
        // The counters are reset on the UI thread before the engine call is made, so they always
        // start from zero for this pass's own file count and byte total, and the engine's first
        // updates are queued after the reset.
        Ui(() =>
        {
            SyncPhase = DownloadPhase.Downloading;
            _transferredBytes = 0; _downloadedBytesTotal = 0; _downloadBytesByPath.Clear(); _lastSeen.Clear();
            _completedFiles = 0; _totalFiles = downloadFileCount; _skippedPaths.Clear(); _failedFiles.Clear();
            _totalBytes = progressTotal; _totalBytesIsEstimated = actualTotal < estimate; _downloadEta.Reset(); _downloadSpeed.Clear();
            foreach (var s in sticks) { _failedStickIds.Remove(s.Id); _stickFailures.Remove(s.Id); }
        });
        var work = _engine.SyncAsync(
            files, run.CycleId, sticks, run.ActivationCode, estimate,
            update => Ui(() => { if (generation == _syncGeneration) HandleEngineUpdate(update); }),
            plan,
            fleetKeyPaths,
            fleetChartPaths);
        // Seed a per-stick baseline of the non-chart data already on each stick, so per-stick write
        // progress builds on it rather than starting from zero.
        if (sticks.Count > 0)
        {
            // W-15: bring the badge current first — a stick that formatted a moment ago mustn't seed a baseline from stale bytes.
            _usb.RefreshedExistingChartBytes(sticks.Select(s => s.Id));
            foreach (var s in sticks)
            {
                // Prefer the just-rescanned stick, falling back to the caller's copy when it has
                // since been unplugged.
                var fresh = _usb.Sticks.FirstOrDefault(x => x.Id == s.Id) ?? s;
                // The baseline is the stick's non-chart usage, clamped at 0 so a chart-byte count
                // above used capacity never yields a negative start. Example: 4 GB used with 3 GB
                // of charts gives 1 GB.
                _otherBaseline[s.Id] = Math.Max(0, fresh.UsedCapacity - fresh.ExistingChartBytes);
            }
        }
        // Clear any build-resume state the sticks carry from an earlier pass.
        _usb.ResetSyncState(sticks.Select(s => s.Id));
        // Any exception from the engine is handled below, so this method never lets one escape to
        // the caller.
        try { await work.ConfigureAwait(false); }
        // Per W-12: anything unexpected during a sync must not leave a stick stuck "Loading"/"Verifying" forever
        // — bring the UI to a clean stop.
        catch (Exception ex)
        {
            AppLogger.Shared.Error($"Sync run ended with an unhandled exception — clearing stuck state on {sticks.Count} stick(s) so they can be inspected again: {ex.Message}");
            Ui(() =>
            {
                SyncError = "Something went wrong during this load. Please try again.";
                SyncPhase = DownloadPhase.Failed;
                // ClearRunState is called on the UI thread after the phase is set, so sticks left
                // marked as loading or verifying can be inspected again.
                ClearRunState();
            });
        }
    }
}
