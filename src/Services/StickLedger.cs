using System.IO;
using System.Text.Json;

namespace DorroRen.Services;

/// <summary>
/// What was last written to a stick and verified there: the cycle, and each file's relative path
/// (under the stick's chart folder), size and SHA-256. Kept under AppPaths.StickValidationFile.
/// </summary>
public sealed class StickLedger
{
    public string CycleId { get; set; } = "";
    public Dictionary<string, Models.FileDigest> Files { get; set; } = new();

    public static StickLedger? Read(string path)
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<StickLedger>(File.ReadAllText(path)) : null; }
        catch { return null; }
    }

    public void Write(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this));
    }

    /// <summary>Every recorded file is on the stick at its recorded size.</summary>
    public bool MatchesFolder(string chartRoot, CancellationToken ct = default) =>
        Files.Count > 0 && Files.All(kv =>
        {
            ct.ThrowIfCancellationRequested();
            var f = new FileInfo(Path.Combine(chartRoot, kv.Key.Replace('/', Path.DirectorySeparatorChar)));
            return f.Exists && f.Length == kv.Value.Size;
        });
}
