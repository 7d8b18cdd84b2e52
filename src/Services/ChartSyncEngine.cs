/*
 * Runs one cycle pass at a time. SyncAsync fetches each file into the cycle's cache folder and
 * reports the result to a FileGate, while one writer task per stick walks the gate's completions
 * in order, copies the files it wants, reads them back by hash and then writes the stick's ledger.
 * AttachStick can add writers while the pass runs. The shared Run object holds, under _lock, the
 * writer list, per-file hand-off counts and the bytes held in cache. In Window mode, fetching
 * waits while held bytes would exceed the plan's window, and Release deletes a file once every
 * writer has passed it.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using DorroRen.Models;

namespace DorroRen.Services;

/// <summary>
/// Downloads a cycle into its cache folder and writes each file to every stick as soon as it is
/// in, reading it back to verify. Reports every step as an <see cref="EngineUpdate"/> through the
/// callback; touches no UI.
/// </summary>
public sealed class ChartSyncEngine
{
    /// <summary>
    /// Buffer size for both downloading and copying to sticks: 262,144 bytes per read.
    /// </summary>
    private const int ChunkSize = 256 * 1024;

    private readonly HttpClient _http;
    private readonly Func<string, string> _cacheDirFor;
    private readonly Func<string, string> _ledgerFor;
    private readonly object _lock = new();
    /// <summary>
    /// The pass in progress, or null; AttachStick and Cancel reach it only through this field under
    /// _lock.
    /// </summary>
    private Run? _run;

    public ChartSyncEngine(Func<string, string>? cacheDirFor = null, Func<string, string>? ledgerFor = null)
    {
        // No timeout, so a large chart is never cut off part way; the run's cancellation token is
        // what stops a request.
        _http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        _cacheDirFor = cacheDirFor ?? AppPaths.CycleCacheDir;
        _ledgerFor = ledgerFor ?? AppPaths.StickValidationFile;
    }

    private sealed class Run
    {
        public required string CycleId;
        public required List<ChartFile> Files;
        public required DiskPlan Plan;
        public required Action<EngineUpdate> OnUpdate;
        public required string CacheDir;
        /// <summary>
        /// Per stick id, the key and chart paths that stick may take; null, or a stick missing from
        /// the map, means it takes every file of that type.
        /// </summary>
        public Dictionary<string, HashSet<string>>? KeyPaths, ChartPaths;
        public readonly CancellationTokenSource Cts = new();
        public readonly FileGate Gate = new();
        public readonly List<(USBStick Stick, Task Writer)> Writers = new();
        /// <summary>
        /// How many writers have finished with each relative path; Release compares the count with
        /// the writer total.
        /// </summary>
        public readonly Dictionary<string, int> Handled = new();
        /// <summary>
        /// Bytes fetched in Window mode whose cache copy has not yet been released; changed with
        /// Interlocked from the fetch loop and the writers.
        /// </summary>
        public long PendingBytes;
        /// <summary>
        /// Released is set once a Window pass deletes a file from the cache, after which a late
        /// stick could not get that file. Closed is set once no more writers may join.
        /// </summary>
        public bool Released, Closed;
    }

    /// <summary>Stops the running pass; partial downloads stay for the next one to resume.</summary>
    public void Cancel()
    {
        lock (_lock) _run?.Cts.Cancel();
    }

    /// <summary>Adds a stick to the running pass for the same cycle, or says why it can't.</summary>
    public bool AttachStick(USBStick stick, string cycleId, out string reason)
    {
        lock (_lock)
        {
            var run = _run;
            // The checks run in this order, so the first failing one is the reason given, e.g. a
            // different cycle is reported before a duplicate stick.
            reason = run is null || run.Closed ? "no load is running"
                : run.CycleId != cycleId ? $"the running load is for cycle {run.CycleId}"
                : run.Writers.Any(w => w.Stick.Id == stick.Id) ? "the stick is already part of this load"
                : run.Released ? "this low-space load has already cleared files it would need"
                : run.Cts.IsCancellationRequested ? "the load is being cancelled"
                : "";
            if (reason.Length > 0) return false;
            // The writer starts right away and blocks on the gate for files not yet fetched.
            run!.Writers.Add((stick, Task.Run(() => WriteStickAsync(run, stick))));
            return true;
        }
    }

    /// <summary>
    /// Returns when the downloads and every writer are done. It reports a Complete summary, or only
    /// a Cancelled phase change if the pass was cancelled.
    /// </summary>
    public async Task SyncAsync(List<ChartFile> files, string cycleId, List<USBStick> sticks, string activationCode, long estimate,
        Action<EngineUpdate> onUpdate, DiskPlan plan,
        Dictionary<string, HashSet<string>>? fleetKeyPaths, Dictionary<string, HashSet<string>>? fleetChartPaths)
    {
        // The caller resets its counters right after this call returns; the pass reports after that.
        await Task.Yield();
        // Vendors of the sticks in the pass; sticks with no vendor add nothing.
        var vendors = sticks.Select(s => s.VectorVendor).OfType<VectorVendor>().ToHashSet();
        var run = new Run
        {
            CycleId = cycleId,
            // Vector maps download only for the vendors of the sticks in the pass (all when there are none).
            Files = files.Where(f => f.ChartType != ChartType.VectorData || sticks.Count == 0 || f.VectorVendor is { } v && vendors.Contains(v)).ToList(),
            Plan = plan,
            OnUpdate = onUpdate,
            CacheDir = _cacheDirFor(cycleId),
            KeyPaths = fleetKeyPaths,
            ChartPaths = fleetChartPaths,
        };
        // Replaces any earlier run in the field, so Cancel and AttachStick now act on this pass.
        lock (_lock) _run = run;
        var started = Stopwatch.StartNew();
        var ct = run.Cts.Token;
        int downloaded = 0, skipped = 0;
        var failed = new List<FailedFile>();
        try
        {
            onUpdate(new EngineUpdate.PhaseChanged(DownloadPhase.Downloading));
            if (sticks.Count > 0) onUpdate(new EngineUpdate.WritePurgeQueued(sticks.Select(s => s.Id).ToList()));
            // Reasons are ignored here; with a new run, the only one that can apply is a stick
            // listed twice.
            foreach (var stick in sticks) AttachStick(stick, cycleId, out _);

            // Keeps hashes already proven for this cache folder, so kept files need not be hashed
            // again each pass; it is saved only after the loop ends without an exception.
            var validated = ValidatedCache.Load(run.CacheDir);
            foreach (var file in run.Files)
            {
                ct.ThrowIfCancellationRequested();
                var outcome = await FetchAsync(run, file, validated, failed, ct).ConfigureAwait(false);
                if (outcome == GateOutcome.Downloaded) downloaded++;
                if (outcome == GateOutcome.Skipped) skipped++;
                // Skipped files count toward the window too, since they sit in the cache until
                // every stick has had them.
                if (outcome != GateOutcome.Failed && run.Plan.Mode == DiskMode.Window)
                    Interlocked.Add(ref run.PendingBytes, file.SizeBytes);
                // The outcome goes to the gate only after the byte count is raised, so a writer's
                // Release cannot subtract before the add.
                run.Gate.Report(file.RelativePath, outcome);
            }
            validated.Save();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            onUpdate(new EngineUpdate.Error(ex.Message));
        }
        finally
        {
            // Finish runs even on cancel or error, so writers waiting on the gate see the end and
            // stop.
            run.Gate.Finish();
        }

        // Sticks can still be attached while earlier ones write, so wait until the list stops growing.
        while (true)
        {
            Task[] writers;
            // A snapshot of the writers; if AttachStick added one during the wait, the loop goes
            // round again. Closed is set in the same lock that finds the count unchanged, so no
            // stick can join unawaited.
            lock (_lock) writers = run.Writers.Select(w => w.Writer).ToArray();
            await Task.WhenAll(writers).ConfigureAwait(false);
            lock (_lock)
                if (run.Writers.Count == writers.Length) { run.Closed = true; break; }
        }
        // Cleared only if no newer pass has taken the field.
        lock (_lock) if (_run == run) _run = null;

        if (ct.IsCancellationRequested)
        {
            onUpdate(new EngineUpdate.PhaseChanged(DownloadPhase.Cancelled));
            return;
        }
        List<USBWriteResult> results;
        // Writers are Task.Run proxies typed as Task<USBWriteResult>, so each yields its result;
        // all have completed by now.
        lock (_lock) results = run.Writers.Select(w => w.Writer).OfType<Task<USBWriteResult>>().Select(t => t.Result).ToList();
        onUpdate(new EngineUpdate.Complete(new SyncSummary
        {
            FilesDownloaded = downloaded,
            SkippedFiles = skipped,
            FilesWrittenPerStick = results.GroupBy(r => r.VolumeName).ToDictionary(g => g.Key, g => g.Sum(r => r.FilesWritten)),
            Duration = started.Elapsed.TotalSeconds,
            UsbResults = results,
            FailedFiles = failed,
            CycleId = cycleId,
            FullyCached = failed.Count == 0 && run.Plan.Mode != DiskMode.Window,
        }));
    }

    /// <summary>Makes one file present and proven in the cache: kept, resumed or downloaded.</summary>
    private async Task<GateOutcome> FetchAsync(Run run, ChartFile file, ValidatedCache validated, List<FailedFile> failed, CancellationToken ct)
    {
        var local = CachePath(run, file);
        // A file without a checksum is failed before any download, since it could never be proven.
        if (string.IsNullOrEmpty(file.Sha256))
        {
            run.OnUpdate(new EngineUpdate.VerificationFailed(file.Filename, "The server sent no checksum for this file."));
            failed.Add(new FailedFile(file.Filename, "no checksum", file.Url));
            return GateOutcome.Failed;
        }
        // An existing cache file counts only if its hash matches the checksum; otherwise it is
        // downloaded again.
        if (File.Exists(local) && await validated.ProveAsync(file.RelativePath, local, file.Sha256, ct).ConfigureAwait(false))
        {
            run.OnUpdate(new EngineUpdate.DownloadSkipped(file.RelativePath, new FileInfo(local).Length));
            return GateOutcome.Skipped;
        }
        // A low-space pass waits until written files have left the cache before taking more.
        while (run.Plan.Mode == DiskMode.Window && Interlocked.Read(ref run.PendingBytes) > 0 && StillWriting(run)
               && Interlocked.Read(ref run.PendingBytes) + file.SizeBytes > run.Plan.Window)
            await Task.Delay(50, ct).ConfigureAwait(false);

        Directory.CreateDirectory(Path.GetDirectoryName(local)!);
        var part = local + ".part";
        try
        {
            // A leftover .part from an earlier pass is resumed from its length by asking for the
            // rest with a Range header.
            long offset = File.Exists(part) ? new FileInfo(part).Length : 0;
            using var request = new HttpRequestMessage(HttpMethod.Get, file.Url);
            if (offset > 0) request.Headers.Range = new RangeHeaderValue(offset, null);
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            // 416 means the .part already holds at least the whole file, so nothing is read and
            // the part goes straight to the hash check; the -1 only marks this case.
            if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable) offset = -1;
            else
            {
                response.EnsureSuccessStatusCode();
                // A server that ignores the range sends the whole file again.
                if (response.StatusCode != HttpStatusCode.PartialContent) offset = 0;
                // With no Content-Length, the total falls back to the expected size; e.g. offset
                // 100 MB of a 300 MB file gives a total of 100 + 200 = 300 MB.
                var total = offset + (response.Content.Headers.ContentLength ?? Math.Max(0, file.SizeBytes - offset));
                run.OnUpdate(new EngineUpdate.DownloadStarted(file.RelativePath, file.Filename, file.ChartType, total, offset));
                await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                // A non-zero offset appends to the part; otherwise the part is started again from
                // empty.
                await using var target = new FileStream(LongPath.ForIO(part), offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write);
                var buffer = new byte[ChunkSize];
                long received = offset;
                int n;
                while ((n = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                    received += n;
                    run.OnUpdate(new EngineUpdate.DownloadProgress(file.RelativePath, received, total));
                }
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            run.OnUpdate(new EngineUpdate.DownloadFailed(file.Filename, ex.Message, file.Url));
            failed.Add(new FailedFile(file.Filename, ex.Message, file.Url));
            return GateOutcome.Failed;
        }

        // The hash covers the whole part file, resumed bytes included.
        var sha = await FileHash.ComputeAsync(part, ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        if (sha is null || !sha.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            // A bad file is dropped, so the next pass downloads it from the start.
            TryDelete(part);
            const string reason = "The downloaded file didn't match its checksum.";
            run.OnUpdate(new EngineUpdate.VerificationFailed(file.Filename, reason));
            failed.Add(new FailedFile(file.Filename, reason, file.Url));
            return GateOutcome.Failed;
        }
        // The file takes its cache name only after its hash matches, so a file at the cache path
        // has been checked against its checksum.
        File.Move(part, local, overwrite: true);
        // Recorded so the next pass can skip re-hashing this file.
        validated.Record(file.RelativePath, local, sha);
        run.OnUpdate(new EngineUpdate.DownloadComplete(file.Filename));
        return GateOutcome.Downloaded;
    }

    /// <summary>
    /// Relative paths use '/' as in URLs; the cache uses the local separator.
    /// </summary>
    private static string CachePath(Run run, ChartFile f) => Path.Combine(run.CacheDir, f.RelativePath.Replace('/', Path.DirectorySeparatorChar));

    private bool StillWriting(Run run)
    {
        // True only while every writer is still running; once any writer finishes, the window wait
        // stops holding fetches back.
        lock (_lock) return run.Writers.All(w => !w.Writer.IsCompleted);
    }

    /// <summary>The files of the pass that belong on this stick.</summary>
    private static bool Wanted(Run run, USBStick stick, ChartFile f) => f.ChartType switch
    {
        ChartType.VectorData => f.VectorVendor == stick.VectorVendor,
        ChartType.KeyFile => run.KeyPaths is null || !run.KeyPaths.TryGetValue(stick.Id, out var keys) || keys.Contains(f.RelativePath),
        _ => run.ChartPaths is null || !run.ChartPaths.TryGetValue(stick.Id, out var charts) || charts.Contains(f.RelativePath),
    };

    private async Task<USBWriteResult> WriteStickAsync(Run run, USBStick stick)
    {
        var ct = run.Cts.Token;
        var clock = Stopwatch.StartNew();
        var speed = new WriteSpeedMonitor();
        // The files this stick should end with; the count sets the totals and the check that all
        // arrived.
        var mine = run.Files.Where(f => Wanted(run, stick, f)).ToList();
        // Keyed by relative path, which the gate reports; it holds every file, not just this
        // stick's, since the gate reports all of them.
        var byPath = run.Files.ToDictionary(f => f.RelativePath);
        var ledger = new StickLedger { CycleId = run.CycleId };
        long totalBytes = mine.Sum(f => f.SizeBytes), written = 0, copied = 0;
        int done = 0, filesCopied = 0, alreadyCurrent = 0;
        string? error = null;
        // A null root means the stick has no display folder, which fails the stick before anything
        // is purged.
        var root = UsbDetector.ChartRoot(stick);
        try
        {
            if (root is null) throw new IOException("The stick isn't prepared for a display.");
            // Purging happens before any copy, so old files from those folders are gone even if
            // the load then fails.
            Purge(run, stick, root, mine);
            for (int i = 0; ; i++)
            {
                // Completions are read from index 0 in the order fetched; a null completion ends
                // the loop once the gate is finished and drained.
                var completion = await run.Gate.CompletionAtAsync(i, ct).ConfigureAwait(false);
                if (completion is not { } c) break;
                var file = byPath[c.Path];
                if (c.Outcome != GateOutcome.Failed && Wanted(run, stick, file))
                {
                    var source = CachePath(run, file);
                    var dest = Path.Combine(root, file.RelativePath.Replace('/', Path.DirectorySeparatorChar));
                    // A stick file of the right size and hash is left as it is and counted as
                    // already current.
                    if (await IsCurrentAsync(dest, file, ct).ConfigureAwait(false)) alreadyCurrent++;
                    else
                    {
                        var real = await CopyAsync(run, stick, file, source, dest, written, totalBytes, done, mine.Count, speed, ct).ConfigureAwait(false);
                        copied += real;
                        filesCopied++;
                        run.OnUpdate(new EngineUpdate.WriteVerifying(stick.Id, file.Filename, done, mine.Count, 0));
                        // The file is read back from the stick and hashed; a mismatch fails the
                        // whole stick and stops its loop.
                        if (!await IsCurrentAsync(dest, file, ct).ConfigureAwait(false))
                        {
                            run.OnUpdate(new EngineUpdate.WriteFailed(stick.Id, StickLoadFailure.ValidationFailed));
                            error = "Read-back verification failed for " + file.Filename;
                            break;
                        }
                    }
                    done++;
                    written += file.SizeBytes;
                    // The ledger records every file the stick holds for this cycle, whether copied
                    // now or already current.
                    ledger.Files[file.RelativePath] = new FileDigest(file.Sha256!, file.SizeBytes);
                    // With no wanted files the fraction is shown as 1, not a division by zero.
                    run.OnUpdate(new EngineUpdate.WriteVerifying(stick.Id, file.Filename, done, mine.Count, mine.Count == 0 ? 1 : (double)done / mine.Count));
                    run.OnUpdate(new EngineUpdate.WriteOverallProgress(stick.Id, written, copied, totalBytes, done, mine.Count));
                }
                // Every non-failed completion is released, even one this stick did not want, so
                // the hand-off count can reach the writer total.
                if (c.Outcome != GateOutcome.Failed) Release(run, file);
            }
            ct.ThrowIfCancellationRequested();
            // Files that failed to download never pass the Wanted step, so done falls short; e.g.
            // 10 wanted and 8 written gives "2 file(s) never arrived".
            if (error is null && done < mine.Count)
            {
                error = $"{mine.Count - done} file(s) never arrived for this stick.";
                run.OnUpdate(new EngineUpdate.WriteFailed(stick.Id, StickLoadFailure.WriteError));
            }
            if (error is null)
            {
                // The ledger is written only after every wanted file is proven, so a partial load
                // leaves no ledger for the cycle.
                ledger.Write(_ledgerFor(stick.Id));
                run.OnUpdate(new EngineUpdate.WriteComplete(stick.Id, filesCopied, alreadyCurrent, copied, clock.Elapsed.TotalSeconds));
            }
        }
        catch (Exception ex)
        {
            // Arms are tried in order: a cancel counts as Cancelled even if the stick was pulled,
            // and a missing volume root counts as Disconnected before access or write errors.
            var reason = ex switch
            {
                OperationCanceledException => StickLoadFailure.Cancelled,
                _ when !Directory.Exists(stick.VolumeRoot) => StickLoadFailure.Disconnected,
                UnauthorizedAccessException => StickLoadFailure.AccessDenied,
                _ => StickLoadFailure.WriteError,
            };
            error = ex.Message;
            run.OnUpdate(new EngineUpdate.WriteFailed(stick.Id, reason));
        }
        return new USBWriteResult
        {
            StickId = stick.Id,
            VolumeName = stick.Label,
            CapacityBytes = stick.TotalCapacity,
            FreeBytes = stick.AvailableCapacity,
            Format = stick.Format,
            FilesWritten = filesCopied,
            BytesWritten = copied,
            Duration = clock.Elapsed.TotalSeconds,
            Validated = error is null,
            Error = error,
        };
    }

    /// <summary>Removes files of an earlier cycle from the folders this pass writes.</summary>
    private static void Purge(Run run, USBStick stick, string root, List<ChartFile> mine)
    {
        // Case is ignored in this match and in the folder names, since stick file systems may not
        // keep case.
        var keep = mine.Select(f => f.RelativePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only top-level folders holding wanted files are cleaned, and root-level files are never
        // touched. For example, with "charts/a/x.tif" wanted, a stale "charts/b/y.tif" is deleted
        // but "other/z.dat" stays.
        var folders = mine.Where(f => f.RelativePath.Contains('/')).Select(f => f.RelativePath.Split('/')[0])
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        int removed = 0;
        foreach (var folder in folders)
        {
            var dir = Path.Combine(root, folder);
            if (!Directory.Exists(dir)) continue;
            // The listing is copied first, so deleting does not disturb the enumeration.
            foreach (var path in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).ToList())
            {
                var rel = Path.GetRelativePath(root, path).Replace(Path.DirectorySeparatorChar, '/');
                if (keep.Contains(rel)) continue;
                File.Delete(path);
                removed++;
            }
        }
        run.OnUpdate(new EngineUpdate.WritePurging(stick.Id, removed, true));
    }

    private static async Task<bool> IsCurrentAsync(string dest, ChartFile file, CancellationToken ct)
    {
        // A size check comes first, so a wrong-sized file is rejected without reading it.
        if (!File.Exists(dest) || new FileInfo(dest).Length != file.SizeBytes) return false;
        var sha = await FileHash.ComputeAsync(dest, ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        return sha is not null && sha.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    private static async Task<long> CopyAsync(Run run, USBStick stick, ChartFile file, string source, string dest, long writtenBefore,
        long totalBytes, int filesDone, int filesTotal, WriteSpeedMonitor speed, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        await using var input = new FileStream(LongPath.ForIO(source), FileMode.Open, FileAccess.Read, FileShare.Read);
        // Create truncates any existing file, so a longer stale file leaves no trailing bytes.
        await using var output = new FileStream(LongPath.ForIO(dest), FileMode.Create, FileAccess.Write);
        var buffer = new byte[ChunkSize];
        long copied = 0;
        int n;
        while ((n = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
            copied += n;
            speed.Record(n);
            // An empty source shows as fully copied.
            run.OnUpdate(new EngineUpdate.WriteCurrentDataset(stick.Id, file.ChartType, file.Filename, input.Length == 0 ? 1 : (double)copied / input.Length));
            run.OnUpdate(new EngineUpdate.WriteOverallProgress(stick.Id, writtenBefore + copied, copied, totalBytes, filesDone, filesTotal));
            run.OnUpdate(new EngineUpdate.WriteSpeed(stick.Id, speed.CurrentSpeed()));
        }
        // Flushed before returning so the read-back check that follows reads the written bytes.
        await output.FlushAsync(ct).ConfigureAwait(false);
        return copied;
    }

    /// <summary>In a low-space pass, a file leaves the cache once every stick has had it, unless the plan keeps it.</summary>
    private void Release(Run run, ChartFile file)
    {
        // Only Window passes release; a normal pass keeps every file in the cache.
        if (run.Plan.Mode != DiskMode.Window) return;
        lock (_lock)
        {
            run.Handled[file.RelativePath] = run.Handled.GetValueOrDefault(file.RelativePath) + 1;
            // Acts only on the call that brings the count to the writer total, e.g. the second
            // call with two sticks; a stick attached later raises the total, so a count already
            // passed can no longer match.
            if (run.Handled[file.RelativePath] != run.Writers.Count) return;
            // Set under the lock so AttachStick refuses new sticks once a needed file may be gone.
            if (!run.Plan.KeepPaths.Contains(file.RelativePath)) run.Released = true;
        }
        // KeepPaths files stay in the cache but still stop counting toward the window.
        if (!run.Plan.KeepPaths.Contains(file.RelativePath))
            TryDelete(CachePath(run, file));
        Interlocked.Add(ref run.PendingBytes, -file.SizeBytes);
    }

    private static void TryDelete(string path)
    {
        // A file that can't be deleted is left in place; nothing else depends on it being gone.
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
