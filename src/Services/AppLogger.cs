using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;

namespace DorroRen.Services;

public enum LogLevel { Info, Warn, Error, Ok }

/// <summary>
/// One log line. FormattedLine is EXACTLY what AppLogger.AppendToFile writes to
/// the orchestration file (same date format, same tag widths, same two-space
/// separator). One value serves both the UI activity log and the file.
/// </summary>
public sealed record LogEntry(DateTime Timestamp, LogLevel Level, string Message)
{
    /// <summary>
    /// Tags are padded to five characters so the message column lines up in the file; the fallback
    /// keeps unknown levels readable.
    /// </summary>
    public string Tag => Level switch
    {
        LogLevel.Info => "INFO ",
        LogLevel.Warn => "WARN ",
        LogLevel.Error => "ERROR",
        LogLevel.Ok => "OK   ",
        _ => "INFO ",
    };

    public string FormattedLine =>
        $"[{Timestamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)}] {Tag}  {Message}";
}

/// <summary>
/// App log: bounded in-memory activity log + on-disk orchestration file. The file
/// is retained (10 MB → rotate, 3 generations).
/// Every entry is written to the file synchronously; entries reach <see cref="Entries"/>
/// in batches posted to the dispatcher.
/// </summary>
public sealed class AppLogger
{
    public static readonly AppLogger Shared = new();

    /// <summary>
    /// The ring keeps at most 5000 entries. Entries is cut back to 4000 once it passes 5000, so
    /// trimming runs every 1000 or so entries instead of on every add.
    /// </summary>
    private const int RingCapacity = 5000;
    private const int TrimTarget = 4000;
    private const long RotateAtBytes = 10 * 1024 * 1024;
    /// <summary>
    /// Entries are BATCHED and flushed to <see cref="Entries"/> at most this often, so a burst
    /// costs ONE Dispatcher post + one collection update. The orchestration FILE stays
    /// synchronous so the support bundle never loses an entry.
    /// </summary>
    private static readonly TimeSpan FlushInterval = TimeSpan.FromMilliseconds(250);

    private readonly object _lock = new();
    private readonly LinkedList<LogEntry> _ring = new();
    /// <summary>Entries awaiting the coalesced flush to Entries.</summary>
    private readonly List<LogEntry> _pending = new();
    private bool _flushScheduled;

    /// <summary>Shown in the UI activity log. Only mutated on the WPF dispatcher.</summary>
    public ObservableCollection<LogEntry> Entries { get; } = new();

    public event Action<LogEntry>? EntryAdded;

    public void Info(string m) => Add(LogLevel.Info, m);
    public void Warn(string m) => Add(LogLevel.Warn, m);
    public void Error(string m) => Add(LogLevel.Error, m);
    public void Ok(string m) => Add(LogLevel.Ok, m);

    /// <summary>
    /// Activation code shape (XXXX-XXXX-XXXX), so support bundles can't leak a fleet code
    /// through a log line.
    /// </summary>
    private static readonly Regex ActivationCodeShape =
        new(@"(?<![A-Za-z0-9])[A-Z0-9]{4}-[A-Z0-9]{4}-(?<tail>[A-Z0-9]{4})(?![A-Za-z0-9])", RegexOptions.Compiled);

    /// <summary>
    /// Mask an activation code shape inside a message. Test/internal seam — production chokepoint is
    /// <see cref="Add"/>, which applies this to every log line (in-memory AND on disk) before any
    /// retention, so no callsite can log a full code unfiltered. Tokens already displaying as
    /// "••••XXXX" text are safe (the regex needs contiguous alphabet chars).
    /// </summary>
    internal static string Redact(string message) =>
        string.IsNullOrEmpty(message) ? message : ActivationCodeShape.Replace(message, m => "••••••••••" + m.Groups["tail"].Value);

    private void Add(LogLevel level, string message)
    {
        // Redaction happens before the ring, the file and the UI see the message, so all three
        // hold only the masked form.
        message = Redact(message);
        var entry = new LogEntry(DateTime.Now, level, message);
        lock (_lock)
        {
            _ring.AddLast(entry);
            while (_ring.Count > RingCapacity) _ring.RemoveFirst();
            // The file write happens under the same lock as the ring, so lines reach the file in
            // the same order as the ring.
            AppendToFile(entry.FormattedLine);
        }

        var app = Application.Current;
        // Without an application, for example in tests or during shutdown, only the ring and the
        // file are updated.
        if (app?.Dispatcher == null) return;
        bool scheduleFlush;
        lock (_lock)
        {
            _pending.Add(entry);
            // Only the first entry in a window schedules a flush; later entries join the pending
            // batch.
            scheduleFlush = !_flushScheduled;
            if (scheduleFlush) _flushScheduled = true;
        }
        if (!scheduleFlush) return;
        _ = System.Threading.Tasks.Task.Delay(FlushInterval).ContinueWith(_ =>
        {
            LogEntry[] batch;
            lock (_lock)
            {
                // The flag is cleared before the pending list is drained, so an entry added after
                // this point schedules its own flush instead of being stranded.
                _flushScheduled = false;
                if (_pending.Count == 0) return;
                batch = _pending.ToArray();
                _pending.Clear();
            }
            app.Dispatcher.BeginInvoke(() =>
            {
                foreach (var e in batch)
                    Entries.Add(e);
                // The trim removes from the front, so the oldest lines go. For example, 5001
                // entries remove 1001 and leave 4000.
                if (Entries.Count > RingCapacity)
                    for (var i = Entries.Count - TrimTarget; i > 0; i--)
                        Entries.RemoveAt(0);
                // Subscribers are invoked on the dispatcher after the collection already holds the
                // entries.
                foreach (var e in batch)
                    EntryAdded?.Invoke(e);
            });
        }, System.Threading.Tasks.TaskScheduler.Default);
    }

    private void AppendToFile(string line)
    {
        // Called under _lock; file failures never break the session.
        try
        {
            var p = AppPaths.LogFile;
            // The file rotates once it reaches 10 MB. The line that triggers rotation goes to a
            // fresh file.
            if (File.Exists(p) && new FileInfo(p).Length >= RotateAtBytes) Rotate(p);
            File.AppendAllText(p, line + Environment.NewLine);
        }
        catch
        {
            // Never break the session over log I/O — this log is the diagnostic itself.
        }
    }

    private static void Rotate(string path)
    {
        try
        {
            var oldest = path + ".3";
            var m2 = path + ".2";
            var m1 = path + ".1";
            // Files shift from oldest to newest (.2 to .3, then .1 to .2, then the live file to
            // .1), so no generation is overwritten before it has moved.
            if (File.Exists(oldest)) File.Delete(oldest);
            if (File.Exists(m2)) File.Move(m2, oldest);
            if (File.Exists(m1)) File.Move(m1, m2);
            File.Move(path, m1);
        }
        catch
        {
            // Keep appending to the current file if rotation fails.
        }
    }

    /// <summary>Current in-memory log as one string — ships in the support bundle.</summary>
    public string SnapshotText()
    {
        // Built from the ring, not from Entries, so lines still waiting for the UI flush are
        // included.
        lock (_lock) return string.Join(Environment.NewLine, _ring.Select(e => e.FormattedLine));
    }

    public void ClearInMemory()
    {
        lock (_lock) _ring.Clear();
        // Entries is cleared on the dispatcher. A batch already queued can still land after the
        // clear.
        Application.Current?.Dispatcher.BeginInvoke(() => Entries.Clear());
    }
}
