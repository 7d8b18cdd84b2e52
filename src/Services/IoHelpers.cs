using System.Diagnostics;
using System.IO;

namespace DorroRen.Services;

public enum GateOutcome { Downloaded, Skipped, Failed }

public static class LongPath
{
    /// <summary>On Windows, a rooted path past MAX_PATH gets the \\?\ prefix.</summary>
    public static string ForIO(string path)
    {
        if (!OperatingSystem.IsWindows() || path.Length < 260 || path.StartsWith(@"\\?\") || !Path.IsPathFullyQualified(path)) return path;
        return path.StartsWith(@"\\") ? @"\\?\UNC\" + path[2..] : @"\\?\" + path;
    }
}

/// <summary>Bytes per second over a sliding window, smoothed exponentially.</summary>
public sealed class RollingSpeed
{
    private readonly double _windowSeconds, _smoothing;
    private readonly Queue<(double At, long Bytes)> _samples = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly object _lock = new();
    private double _speed;

    public RollingSpeed(double windowSeconds, double smoothing)
    {
        _windowSeconds = windowSeconds;
        _smoothing = smoothing;
    }

    public void SampleChunk(long bytes)
    {
        lock (_lock)
        {
            var now = _clock.Elapsed.TotalSeconds;
            _samples.Enqueue((now, bytes));
            while (_samples.Count > 1 && now - _samples.Peek().At > _windowSeconds) _samples.Dequeue();
            var span = now - _samples.Peek().At;
            if (span <= 0) return;
            // The oldest sample only opens the window; its bytes arrived before it.
            var raw = (_samples.Sum(s => s.Bytes) - _samples.Peek().Bytes) / span;
            _speed = _speed == 0 ? raw : _speed + _smoothing * (raw - _speed);
        }
    }

    public double CurrentSpeed() { lock (_lock) return _speed; }

    public void Clear() { lock (_lock) { _samples.Clear(); _speed = 0; } }
}

/// <summary>Time left for a download, smoothed so the readout doesn't jump with each sample.</summary>
public sealed class EtaEstimator
{
    private double? _seconds;

    public double? Seconds => _seconds;

    public void Update(long remainingBytes, double bytesPerSecond)
    {
        if (bytesPerSecond <= 0 || remainingBytes <= 0) { _seconds = remainingBytes <= 0 ? 0 : _seconds; return; }
        var raw = remainingBytes / bytesPerSecond;
        _seconds = _seconds is { } s ? s + 0.2 * (raw - s) : raw;
    }

    public void Reset() => _seconds = null;
}

public static class DiskSpace
{
    public static long? FreeBytesForCacheVolume()
    {
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(AppPaths.Downloads))!).AvailableFreeSpace; }
        catch { return null; }
    }
}

/// <summary>The terminal summary of the last run, shown on the stick tiles until the next run starts.</summary>
public static class SyncTerminalCache
{
    public static Models.SyncSummary? Summary { get; set; }

    public static void Reset() => Summary = null;
}
