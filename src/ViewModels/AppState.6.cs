/*
 * Follows a chart sync run for the view model: HandleEngineUpdate folds each engine report into
 * download counters and per-stick write state, then refreshes the tiles. Download totals are built
 * from byte deltas per path, so resumed and skipped files count once toward the ETA. When a run
 * completes it records the outcome, re-measures the sticks, starts sticks queued during the pass
 * and may retry once in automatic mode; cancelling marks sticks in progress as failed and clears
 * their live state. The target cycle's file list is cached under a key of its inputs, and the disk
 * plan and purge decide how much cache a run may use.
 */
using System.IO;
using DorroRen.Models;
using DorroRen.Services;

namespace DorroRen.ViewModels;

// The sync run: its counters, the engine's reports, the file list and the disk plan.
public sealed partial class AppState : ObservableObject
{
    /// <summary>
    /// Cycles whose run ended with no failed file and a fully cached cycle; the cache clear and the
    /// purge remove entries.
    /// </summary>
    private readonly HashSet<string> _downloadedCycles = new();
    private string? _streamingReadyCycleId;
    private string? _lastSyncCycle;
    private readonly Dictionary<string, string> _lastJoinFailReason = new();
    /// <summary>
    /// Sticks waiting for the current pass to end; StartQueuedSticks starts them and CancelSync
    /// drops them.
    /// </summary>
    private readonly List<string> _pendingCurrentCycleStickIds = new();
    /// <summary>
    /// A stick joins the syncing set when its purge is queued and leaves it for completed or failed
    /// when its write ends; a cancel moves every syncing stick to failed.
    /// </summary>
    private readonly HashSet<string> _syncingStickIds = new(), _completedStickIds = new(), _failedStickIds = new();
    private readonly Dictionary<string, StickLoadFailure> _stickFailures = new();
    private readonly Dictionary<string, long> _otherBaseline = new();
    private readonly Dictionary<string, EtaEstimator> _writeEta = new();
    private readonly Dictionary<string, (long Written, long Total)> _writeBytes = new();
    private readonly Dictionary<string, (int Done, int Total)> _writeFiles = new();
    private readonly Dictionary<string, double> _writeSpeed = new();
    private readonly Dictionary<string, EngineUpdate.WriteVerifying> _verifyProgress = new();
    private readonly Dictionary<string, string?> _writeDataset = new();
    /// <summary>
    /// _transferredBytes counts only bytes received in progress reports; _downloadedBytesTotal also
    /// counts resume offsets and skipped files and is what the ETA measures against _totalBytes.
    /// </summary>
    private long _transferredBytes, _downloadedBytesTotal, _totalBytes;
    private bool _totalBytesIsEstimated;
    /// <summary>
    /// _downloadBytesByPath holds each path's share of the total; _lastSeen holds the last reported
    /// offset per path, the base for the next delta.
    /// </summary>
    private readonly Dictionary<string, long> _downloadBytesByPath = new(), _lastSeen = new();
    private int _completedFiles, _totalFiles;
    private readonly HashSet<string> _skippedPaths = new();
    private readonly List<FailedFile> _failedFiles = new();
    private string? _currentDownloadPath;
    private readonly EtaEstimator _downloadEta = new();
    private readonly RollingSpeed _downloadSpeed = new(5d, 0.2);
    private bool _isStartingSync, _fleetSyncInFlight, _autoRetriedThisSession;
    private Task? _syncTask;
    private int _syncGeneration;
    private SyncSession? _runSession;
    private DiskMode _currentDiskMode;
    private Dictionary<string, HashSet<string>>? _fleetPassKeyPaths, _fleetPassChartPaths;

    private List<ChartFile>? _derivedCacheSourceFiles;
    private readonly Dictionary<string, List<StorageSegment>> _segmentsCache = new();
    private readonly Dictionary<(VectorVendor?, long), long> _footprintCache = new();
    private List<ChartFile> _filteredFiles = new();
    private object? _filteredKey;

    private void HandleEngineUpdate(EngineUpdate update)
    {
        switch (update)
        {
            case EngineUpdate.PhaseChanged p:
                // The setter re-raises the derived values when the phase changes.
                SyncPhase = p.Phase;
                if (p.FailReason is not null) SyncError = p.FailReason;
                // A cancel reported by the engine clears the live stick state as a user cancel
                // does, but doesn't mark sticks failed.
                if (p.Phase == DownloadPhase.Cancelled)
                {
                    AppLogger.Shared.Warn($"Load of cycle {_lastSyncCycle} cancelled.");
                    ClearRunState();
                }
                break;
            case EngineUpdate.DownloadStarted s:
                _currentDownloadPath = s.Path;
                _lastSeen[s.Path] = s.ResumeOffset;
                // Adjusts the total by the difference from this path's recorded share: a first
                // start at 4 MB adds 4 MB, and a restart at 4 MB after 6 MB was recorded takes 2
                // MB off, so a retried file isn't counted twice.
                _downloadedBytesTotal += s.ResumeOffset - _downloadBytesByPath.GetValueOrDefault(s.Path);
                _downloadBytesByPath[s.Path] = s.ResumeOffset;
                SyncingTile.CurrentFileName = s.Filename;
                AppLogger.Shared.Info(s.ResumeOffset > 0
                    ? $"Resuming {s.Filename} at {FileNameFormatter.FormatBytes(s.ResumeOffset)} of {FileNameFormatter.FormatBytes(s.Total)}"
                    : $"Downloading {s.Filename} ({FileNameFormatter.FormatBytes(s.Total)})");
                break;
            case EngineUpdate.DownloadProgress p:
                // The delta is taken from the last offset of the same path: from 3 MB to 5 MB adds
                // 2 MB to both counters and to the speed sample. A start sets that offset to the
                // resume point, so resumed bytes never count as transferred.
                var delta = p.Received - _lastSeen.GetValueOrDefault(p.Path);
                _lastSeen[p.Path] = p.Received;
                _downloadBytesByPath[p.Path] = p.Received;
                _transferredBytes += delta;
                _downloadedBytesTotal += delta;
                _downloadSpeed.SampleChunk(delta);
                // Remaining bytes are the total minus what is already downloaded or skipped, at
                // the current rolling speed.
                _downloadEta.Update(_totalBytes - _downloadedBytesTotal, _downloadSpeed.CurrentSpeed());
                break;
            case EngineUpdate.DownloadComplete c:
                _completedFiles++;
                AppLogger.Shared.Ok($"Downloaded {c.Filename}");
                break;
            case EngineUpdate.DownloadSkipped s:
                // Add returns false for a path already skipped, so a repeated skip report isn't
                // counted again.
                if (_skippedPaths.Add(s.Path)) _downloadedBytesTotal += s.Bytes;
                break;
            case EngineUpdate.DownloadFailed f:
                _failedFiles.Add(new FailedFile(f.Filename, f.Reason, f.Url));
                AppLogger.Shared.Error($"Couldn't download {f.Filename}: {f.Reason}");
                break;
            case EngineUpdate.VerificationFailed v:
                // A checksum failure has no download link, so the URL is left empty.
                _failedFiles.Add(new FailedFile(v.Filename, v.Reason, ""));
                AppLogger.Shared.Error($"{v.Filename} failed its checksum: {v.Reason}");
                break;
            case EngineUpdate.WritePurgeQueued q:
                foreach (var id in q.Sticks) _syncingStickIds.Add(id);
                break;
            case EngineUpdate.WritePurging p:
                if (p.Removed > 0) AppLogger.Shared.Info($"{StickName(p.Stick)}: removed {p.Removed} file(s) of an earlier cycle.");
                break;
            case EngineUpdate.WriteCurrentDataset d:
                _writeDataset[d.Stick] = d.FileName;
                break;
            case EngineUpdate.WriteOverallProgress o:
                _writeBytes[o.Stick] = (o.BytesWritten, o.TotalBytes);
                _writeFiles[o.Stick] = (o.FilesDone, o.FilesTotal);
                // Each stick gets its ETA on its first progress report; the speed is its last
                // reported write speed, or 0 before any report.
                if (!_writeEta.TryGetValue(o.Stick, out var eta)) _writeEta[o.Stick] = eta = new EtaEstimator();
                eta.Update(o.TotalBytes - o.BytesWritten, _writeSpeed.GetValueOrDefault(o.Stick));
                break;
            case EngineUpdate.WriteSpeed w:
                _writeSpeed[w.Stick] = w.BytesPerSecond;
                break;
            case EngineUpdate.WriteVerifying v:
                _verifyProgress[v.Stick] = v;
                break;
            case EngineUpdate.WriteComplete w:
                _syncingStickIds.Remove(w.Stick);
                _completedStickIds.Add(w.Stick);
                // The stick is marked up to date, and the attached stick, when still present,
                // records the run's cycle as loaded.
                _stickInspection[w.Stick] = StickInspection.UpToDate;
                if (_usb.Sticks.FirstOrDefault(s => s.Id == w.Stick) is { } done)
                {
                    done.SyncComplete = true;
                    done.LoadedCycleId = _lastSyncCycle;
                }
                AppLogger.Shared.Ok($"{StickName(w.Stick)}: cycle {_lastSyncCycle} loaded and verified — {w.FilesCopied} file(s) written, {w.FilesAlreadyCurrent} already current, {FileNameFormatter.FormatDuration(w.Seconds)}.");
                break;
            case EngineUpdate.WriteFailed f:
                _syncingStickIds.Remove(f.Stick);
                _failedStickIds.Add(f.Stick);
                _stickFailures[f.Stick] = f.Reason;
                AppLogger.Shared.Error($"{StickName(f.Stick)}: {f.Reason.Title()} ({f.Reason.WireCode()})");
                break;
            case EngineUpdate.Complete c:
                SyncTerminalCache.Summary = c.Summary;
                // A cycle counts as downloaded only when no file failed and the summary says the
                // whole cycle is cached.
                if (c.Summary.FailedFiles.Count == 0 && c.Summary.FullyCached) _downloadedCycles.Add(c.Summary.CycleId);
                // File failures take the message over stick failures; with neither, the error is
                // cleared.
                SyncError = c.Summary.FailedFiles.Count > 0
                    ? $"{c.Summary.FailedFiles.Count} file(s) couldn't be downloaded. Try again; the rest of the cycle is kept."
                    : _failedStickIds.Count > 0 ? "A USB stick didn't finish loading. See its tile." : null;
                // Only failed files make the phase Failed; a stick that failed still leaves the
                // run Complete.
                SyncPhase = c.Summary.FailedFiles.Count > 0 ? DownloadPhase.Failed : DownloadPhase.Complete;
                AppLogger.Shared.Ok($"Cycle {c.Summary.CycleId}: {c.Summary.FilesDownloaded} downloaded, {c.Summary.SkippedFiles} already in the cache, {c.Summary.FailedFiles.Count} failed, in {FileNameFormatter.FormatDuration(c.Summary.Duration)}.");
                // The chart bytes are measured again on each stick the summary reports, so their
                // tiles show what was written.
                _usb.RefreshedExistingChartBytes(c.Summary.UsbResults.Select(r => r.StickId));
                StartQueuedSticks();
                // Automatic mode retries a run with failed files once.
                if (c.Summary.FailedFiles.Count > 0 && AutomationMode == AutomationMode.Automatic && !_autoRetriedThisSession)
                {
                    // Set before the retry starts, so a retry that fails again doesn't trigger
                    // another one during this session.
                    _autoRetriedThisSession = true;
                    TriggerAutoDownloadIfNeeded(isAutoRetry: true);
                }
                EvaluateNotifications();
                break;
            case EngineUpdate.Error e:
                SyncError = e.Message;
                AppLogger.Shared.Error("Sync error: " + e.Message);
                break;
        }
        // Tiles refresh after every report, whatever its kind.
        RefreshTiles();
    }

    private string StickName(string stickId) => _usb.Sticks.FirstOrDefault(s => s.Id == stickId)?.LogName ?? stickId;

    /// <summary>Sticks that couldn't join the pass that just ended get a pass of their own.</summary>
    private void StartQueuedSticks()
    {
        // Only queued sticks still attached are started; the ids of sticks since removed are
        // dropped with the queue.
        var queued = _usb.Sticks.Where(s => _pendingCurrentCycleStickIds.Contains(s.Id)).ToList();
        _pendingCurrentCycleStickIds.Clear();
        // Queued sticks always get the served cycle, in a pass of their own.
        if (queued.Count > 0) _ = StartSyncAsync(CycleSelection.Served, queued);
    }

    /// <summary>W-12: no stick stays Loading or Verifying once a run has stopped.</summary>
    private void ClearRunState()
    {
        // Only the live per-run state is cleared; the completed, failed and failure records stay,
        // so tiles still show each stick's outcome.
        _syncingStickIds.Clear();
        _verifyProgress.Clear();
        _writeBytes.Clear();
        _writeFiles.Clear();
        _writeSpeed.Clear();
        _writeDataset.Clear();
        RefreshTiles();
    }

    private void CancelSync()
    {
        // The generation moves on before the engine is told to cancel.
        _syncGeneration++;
        _engine.Cancel();
        // Every stick still writing is marked failed with the Cancelled reason.
        foreach (var id in _syncingStickIds)
        {
            _failedStickIds.Add(id);
            _stickFailures[id] = StickLoadFailure.Cancelled;
        }
        // Sticks queued for the next pass are dropped rather than started.
        _pendingCurrentCycleStickIds.Clear();
        SyncPhase = DownloadPhase.Cancelled;
        AppLogger.Shared.Warn($"Load of cycle {_lastSyncCycle} cancelled by the user.");
        ClearRunState();
    }

    /// <summary>Fetches the digests and size manifest of the session's cycle once.</summary>
    private async Task EnsureDigestsAsync(CustomerSession session)
    {
        var cycle = session.CycleId;
        // The session is recorded for its cycle, so SessionFor finds it later even once the active
        // session belongs to another cycle.
        UiSync(() => _cycleSessions[cycle] = session);
        // Fetched only when missing; a null reply leaves the cycle missing, so the next call asks
        // again.
        if (!_digests.ContainsKey(cycle) && await _api.GetDigestsAsync(cycle).ConfigureAwait(false) is { } digests)
            UiSync(() => _digests[cycle] = digests);
        // The manifest and vector byte count are stored together from one reply.
        if (!_fileSizes.ContainsKey(cycle) && await _api.GetSizesAsync(cycle).ConfigureAwait(false) is { } sizes)
            UiSync(() => { _fileSizes[cycle] = sizes.Manifest; _vectorBytes[cycle] = sizes.VectorBytes; });
    }

    /// <summary>Bytes of the cycle already proven in its cache folder.</summary>
    private long VerifyAndPrepareCache(string cycleId)
    {
        // Without digests nothing can be proven, so the result is 0.
        if (!_digests.TryGetValue(cycleId, out var digests)) return 0;
        var dir = AppPaths.CycleCacheDir(cycleId);
        var validated = ValidatedCache.Load(dir);
        long proven = 0;
        // Each file that exists is proved against its SHA-256 and adds its recorded size: with
        // files of 10 MB and 5 MB where the second is absent, the result is 10 MB.
        foreach (var (rel, digest) in digests)
        {
            // Digest paths use '/', turned into the platform's separator here.
            var path = Path.Combine(dir, rel.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(path) && validated.ProveAsync(rel, path, digest.Sha256, CancellationToken.None).GetAwaiter().GetResult())
                proven += digest.Size;
        }
        // Saved after the loop, so the proofs of this pass are kept in the cache folder.
        validated.Save();
        return proven;
    }

    /// <summary>The files of a cycle for the chosen regions and products, the key file and the vector maps.</summary>
    private List<ChartFile> DistinctChartFiles(string cycleId, Dictionary<string, FileDigest>? digests, List<(VectorVendor, string)> vectors,
        List<string> accessories, List<string> regions, List<string> products)
    {
        var session = SessionFor(cycleId);
        if (session is null) return new List<ChartFile>();
        var types = ProductGroupInfo.SelectedChartTypes(products).ToHashSet();
        // Vector maps come for the vendors the subscription lists, or every vendor when it lists none.
        var vendorVectors = vectors.Where(v => accessories.Count == 0 || accessories.Contains(v.Item1.ToString(), StringComparer.OrdinalIgnoreCase)).ToList();
        return URLPathParser.ParseAllChartFiles(session, vendorVectors, digests)
            .Where(f => f.ChartType is ChartType.KeyFile or ChartType.VectorData
                        || types.Contains(f.ChartType) && regions.Contains(f.Region, StringComparer.OrdinalIgnoreCase))
            .Distinct()
            .ToList();
    }

    /// <summary>The active session when it is for the cycle, else the one the cycle's last run started with.</summary>
    private CustomerSession? SessionFor(string cycleId) =>
        _session?.CycleId == cycleId ? _session : _cycleSessions.TryGetValue(cycleId, out var s) ? s : null;

    /// <summary>The target cycle's filtered files: the same list until one of its inputs changes.</summary>
    private List<ChartFile> AllFilteredFiles()
    {
        var cycle = EffectiveTargetCycleId;
        var session = cycle is null ? _session : SessionFor(cycle);
        var digests = cycle is not null && _digests.TryGetValue(cycle, out var d) ? d : null;
        // Regions and products are joined into strings so the key compares their contents; a
        // change of cycle, session, digests, status or picks gives a new key and a rebuilt list.
        var key = (cycle, session, digests, _cycleStatus, string.Join(",", _settings.SelectedRegions), string.Join(",", _settings.SelectedProducts));
        // A hit returns the very same list instance.
        if (key.Equals(_filteredKey)) return _filteredFiles;
        _filteredKey = key;
        // With no target cycle or no session the list is empty, and that empty result is cached
        // too.
        _filteredFiles = cycle is null || session is null
            ? new List<ChartFile>()
            : DistinctChartFiles(cycle, digests, _cycleStatus?.VectorURLs(cycle) ?? new List<(VectorVendor, string)>(),
                session.ActiveAccessories, _settings.SelectedRegions, _settings.SelectedProducts);
        return _filteredFiles;
    }

    /// <summary>
    /// Skip when the cache already holds what's needed, Normal when the rest fits, a Window as
    /// large as the free space when sticks can take each file as it lands; null when nothing fits.
    /// </summary>
    private DiskPlan? BuildDiskPlan(long freeBytes, long requiredWithMargin, long estimate, List<ChartFile> files, int stickCount)
    {
        // Skip needs a positive estimate as well, so a cycle with no estimate never counts as
        // fully cached; its set lists every file's path.
        if (requiredWithMargin <= 0 && estimate > 0)
            return new DiskPlan(DiskMode.Skip, 0, files.Select(f => f.RelativePath).ToHashSet(StringComparer.OrdinalIgnoreCase));
        // Normal when the free space covers the requirement with its margin.
        if (freeBytes >= requiredWithMargin) return DiskPlan.Normal;
        var largest = files.Count > 0 ? files.Max(f => f.SizeBytes) : 0;
        // A window needs at least one stick to take files as they land and room for the largest
        // file: free 2 GB with a largest file of 1.5 GB gives a 2 GB window, with 3 GB there is no
        // plan.
        if (stickCount == 0 || freeBytes < largest) return null;
        return new DiskPlan(DiskMode.Window, freeBytes, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>Deletes the cached cycles other than the one kept, oldest first, until there's room.</summary>
    private long PurgeToMakeRoom(string keepCycleId, long neededBytes, long freeBytes)
    {
        // Oldest folders by last write time go first, and the loop stops as soon as free space
        // reaches the need.
        foreach (var dir in SafeDirs(AppPaths.Downloads).OrderBy(Directory.GetLastWriteTimeUtc))
        {
            if (freeBytes >= neededBytes) break;
            var cycle = Path.GetFileName(dir);
            if (cycle == keepCycleId) continue;
            // Measured before deleting, for the log and for the fallback free-space estimate.
            var size = UsbDetector.DirectorySize(dir);
            try { Directory.Delete(dir, true); }
            catch (Exception ex) { AppLogger.Shared.Warn($"Couldn't remove cycle {cycle} from the cache: {ex.Message}"); continue; }
            // The cycle is dropped from the downloaded set through Ui.
            Ui(() => _downloadedCycles.Remove(cycle));
            AppLogger.Shared.Info($"Removed cycle {cycle} from the cache to make room ({FileNameFormatter.FormatBytes(size)}).");
            // Free space is read again; when it can't be read, the freed size is added to the
            // previous value instead.
            freeBytes = DiskSpace.FreeBytesForCacheVolume() ?? freeBytes + size;
        }
        return freeBytes;
    }
}
