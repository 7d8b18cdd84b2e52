/*
 * Keeps a JSON sidecar that maps relative paths to the size, mtime and hash recorded for each
 * file. IsProven answers from memory plus a stat of the file. ProveAsync hashes the file only on a
 * miss or when forced, then records or removes the entry. Record and Remove change only the
 * in-memory map, so Save must be called to persist them. One lock guards the map and the dirty
 * flag; hashing in ProveAsync runs outside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DorroRen.Services;

/// <summary>
/// Size+mtime → sha256 freshness gate that stops a warm sync from
/// re-hashing every cached file. An entry only counts while the file's
/// size and mtime still match what was recorded alongside the hash.
/// </summary>
public sealed class ValidatedCache
{
    private readonly string _path;
    /// <summary>
    /// Keys compare case-insensitively; both the load path and the empty path set
    /// OrdinalIgnoreCase.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries;
    private bool _dirty;
    private readonly object _lock = new();

    private ValidatedCache(string path, Dictionary<string, Entry> entries)
    {
        _path = path;
        _entries = entries;
    }

    public static ValidatedCache Load(string cycleCacheDir) =>
        LoadAt(Path.Combine(cycleCacheDir, ".validated.json"));

    public static ValidatedCache LoadAt(string path)
    {
        // Any read or parse failure gives an empty cache instead of an error. Keys that differ
        // only in case make the case-insensitive copy throw, and that failure also lands here.
        try
        {
            if (File.Exists(path))
            {
                var loaded = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(path));
                if (loaded != null)
                {
                    return new ValidatedCache(path, new Dictionary<string, Entry>(loaded, StringComparer.OrdinalIgnoreCase));
                }
            }
        }
        catch
        {
        }
        return new ValidatedCache(path, new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase));
    }

    private static long Mtime(string file)
    {
        try
        {
            // Kept in whole seconds; returns 0 if the file can't be stat'ed.
            return new DateTimeOffset(File.GetLastWriteTimeUtc(LongPath.ForIO(file))).ToUnixTimeSeconds();
        }
        catch
        {
            return 0;
        }
    }

    private static long Length(string file)
    {
        try
        {
            // Returns -1 on failure, which IsProven treats as unproven and Record refuses to
            // store.
            return new FileInfo(LongPath.ForIO(file)).Length;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Never reads file contents. A touched file whose mtime changes fails here even if its bytes
    /// are the same, and ProveAsync then rehashes it.
    /// </summary>
    public bool IsProven(string relPath, string filePath, string manifestSha)
    {
        if (string.IsNullOrEmpty(manifestSha)) return false;

        lock (_lock)
        {
            if (!_entries.TryGetValue(relPath, out var entry)) return false;
            if (!entry.Sha256.Equals(manifestSha, StringComparison.OrdinalIgnoreCase)) return false;

            var size = Length(filePath);
            return size == entry.Size && size >= 0 && Mtime(filePath) == entry.Mtime;
        }
    }

    public async Task<bool> ProveAsync(string relPath, string filePath, string manifestSha, CancellationToken ct, bool force = false)
    {
        if (string.IsNullOrEmpty(manifestSha)) return false;
        // force skips the size/mtime shortcut so the file is always rehashed.
        if (!force && IsProven(relPath, filePath, manifestSha)) return true;

        // ComputeAsync answers null for a file it can't read: not proven. Cancellation is thrown.
        var sha = await FileHash.ComputeAsync(filePath, ct).ConfigureAwait(false);
        if (sha is null) return false;

        if (!sha.Equals(manifestSha, StringComparison.OrdinalIgnoreCase))
        {
            // Drops the stale entry so later IsProven calls can't trust the old hash.
            Remove(relPath);
            return false;
        }

        Record(relPath, filePath, sha);
        return true;
    }

    public void Record(string relPath, string filePath, string sha)
    {
        lock (_lock)
        {
            var size = Length(filePath);
            if (size < 0) return;

            _entries[relPath] = new Entry { Size = size, Mtime = Mtime(filePath), Sha256 = sha };
            _dirty = true;
        }
    }

    public void Remove(string relPath)
    {
        lock (_lock)
        {
            if (_entries.Remove(relPath)) _dirty = true;
        }
    }

    /// <summary>
    /// Writes only after a change. On failure _dirty stays true, so a later Save tries again.
    /// </summary>
    public void Save()
    {
        lock (_lock)
        {
            if (!_dirty) return;
            try
            {
                File.WriteAllText(_path, JsonSerializer.Serialize(_entries));
                _dirty = false;
            }
            catch (Exception ex)
            {
                AppLogger.Shared.Warn("Failed to save validated-cache sidecar: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Serialized property names match these members as declared.
    /// </summary>
    public sealed class Entry
    {
        public long Size { get; set; }
        public long Mtime { get; set; }
        public string Sha256 { get; set; } = "";
    }
}
