using System.IO;
using System.Runtime.InteropServices;
using DorroRen.Models;

namespace DorroRen.Services;

/// <summary>
/// Watches the removable volumes. A volume prepared for a display (a Dynon base folder, or the
/// AFS_DATA label) is a stick; any other is a drive that can be prepared.
/// </summary>
public sealed class UsbDetector
{
    /// <summary>The folder a Dynon display reads its charts from.</summary>
    public const string DynonBaseDir = "DYNON";
    public const string AfsLabel = "AFS_DATA";
    /// <summary>The file systems the displays read.</summary>
    public static readonly string[] DisplayFormats = { "FAT32", "exFAT" };

    private readonly object _lock = new();
    private Timer? _timer;
    private bool _settled;

    public List<USBStick> Sticks { get; private set; } = new();
    public List<PreparableDrive> PreparableDrives { get; private set; } = new();
    /// <summary>Raised on a worker thread when a stick or drive comes or goes.</summary>
    public event Action? Changed;

    public void Start(TimeSpan interval)
    {
        lock (_lock) _timer ??= new Timer(_ => Scan(), null, TimeSpan.Zero, interval);
    }

    public void Stop()
    {
        lock (_lock) { _timer?.Dispose(); _timer = null; }
    }

    /// <summary>Reads the removable volumes once; raises Changed when the set differs from the last scan.</summary>
    public void Scan()
    {
        var sticks = new List<USBStick>();
        var drives = new List<PreparableDrive>();
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                if (d.DriveType != DriveType.Removable || !d.IsReady) continue;
                var root = d.RootDirectory.FullName;
                var label = d.VolumeLabel;
                if (VendorOf(root, label) is null)
                {
                    drives.Add(new PreparableDrive
                    {
                        Root = root, Label = label, TotalBytes = d.TotalSize, Format = d.DriveFormat,
                        BlockedReason = DisplayFormats.Contains(d.DriveFormat, StringComparer.OrdinalIgnoreCase) ? ""
                            : $"Formatted {d.DriveFormat}. The displays read FAT32 or exFAT: format the drive first.",
                    });
                    continue;
                }
                var id = VolumeSerial(root);
                // A stick seen before keeps its measurements and state; only its free space is read again.
                if (Sticks.FirstOrDefault(s => s.Id == id && s.VolumeRoot == root && s.Label == label && s.Format == d.DriveFormat) is { } known)
                {
                    known.AvailableCapacity = d.AvailableFreeSpace;
                    known.UsedCapacity = Math.Max(0, d.TotalSize - d.AvailableFreeSpace);
                    sticks.Add(known);
                }
                else sticks.Add(Describe(root, id, label, d.DriveFormat, d.TotalSize, d.AvailableFreeSpace));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        bool changed;
        lock (_lock)
        {
            // The first complete scan always reports, so the app knows the list is settled.
            changed = !_settled || !sticks.Select(s => s.Id).SequenceEqual(Sticks.Select(s => s.Id))
                      || !drives.Select(x => x.Root + x.Label).SequenceEqual(PreparableDrives.Select(x => x.Root + x.Label));
            Sticks = sticks;
            PreparableDrives = drives;
            _settled = true;
        }
        if (changed) Changed?.Invoke();
    }

    /// <summary>A stick as the tiles and the engine see it, measured from its volume.</summary>
    public static USBStick Describe(string root, string id, string label, string format, long totalBytes, long freeBytes)
    {
        var stick = new USBStick
        {
            Id = id, VolumeRoot = root, Label = label, Format = format, TotalCapacity = totalBytes,
            IsValidFormat = DisplayFormats.Contains(format, StringComparer.OrdinalIgnoreCase),
            VectorVendor = VendorOf(root, label),
            AvailableCapacity = freeBytes,
            UsedCapacity = Math.Max(0, totalBytes - freeBytes),
        };
        MeasureChartBytes(stick);
        return stick;
    }

    public static VectorVendor? VendorOf(string root, string? label) =>
        string.Equals(label, AfsLabel, StringComparison.OrdinalIgnoreCase) ? VectorVendor.Afs
        : Directory.Exists(Path.Combine(root, DynonBaseDir)) ? VectorVendor.Dynon
        : null;

    /// <summary>Where the charts go on a stick: the Dynon base folder, or the root of an AFS_DATA volume.</summary>
    public static string? ChartRoot(USBStick stick) => stick.VectorVendor switch
    {
        VectorVendor.Dynon => Path.Combine(stick.VolumeRoot, DynonBaseDir),
        VectorVendor.Afs => stick.VolumeRoot,
        _ => null,
    };

    private static void MeasureChartBytes(USBStick stick)
    {
        stick.ExistingChartBytes = ChartRoot(stick) is { } root && Directory.Exists(root) ? DirectorySize(root) : 0;
        stick.ExistingBytesScanned = true;
    }

    public static long DirectorySize(string path)
    {
        long total = 0;
        try
        {
            foreach (var f in new DirectoryInfo(path).EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
                total += f.Length;
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return total;
    }

    /// <summary>The volume's allocation unit in bytes; 0 when it can't be read.</summary>
    public static long AllocationClusterBytes(string volumeRoot)
    {
        if (!OperatingSystem.IsWindows()) return 0;
        return GetDiskFreeSpaceW(volumeRoot, out var sectorsPerCluster, out var bytesPerSector, out _, out _)
            ? (long)sectorsPerCluster * bytesPerSector : 0;
    }

    public void RefreshedAvailableCapacity(IEnumerable<string> stickIds)
    {
        foreach (var s in Find(stickIds))
            try
            {
                var d = new DriveInfo(s.VolumeRoot);
                s.AvailableCapacity = d.AvailableFreeSpace;
                s.UsedCapacity = Math.Max(0, d.TotalSize - d.AvailableFreeSpace);
            }
            catch (IOException) { }
            catch (ArgumentException) { }
    }

    public void RefreshedExistingChartBytes(IEnumerable<string> stickIds)
    {
        foreach (var s in Find(stickIds)) MeasureChartBytes(s);
    }

    /// <summary>Sticks about to be rewritten no longer hold a complete cycle.</summary>
    public void ResetSyncState(IEnumerable<string> stickIds)
    {
        foreach (var s in Find(stickIds)) { s.SyncComplete = false; s.LoadedCycleId = null; }
    }

    private List<USBStick> Find(IEnumerable<string> ids)
    {
        var set = ids.ToHashSet();
        lock (_lock) return Sticks.Where(s => set.Contains(s.Id)).ToList();
    }

    /// <summary>Dynon: creates the base folder. AFS: renames the volume to AFS_DATA.</summary>
    public static bool Prepare(string root, VectorVendor vendor, out string error)
    {
        error = "";
        try
        {
            if (vendor == VectorVendor.Dynon) Directory.CreateDirectory(Path.Combine(root, DynonBaseDir));
            else if (OperatingSystem.IsWindows()) new DriveInfo(root).VolumeLabel = AfsLabel;
            else throw new PlatformNotSupportedException("Renaming a volume needs Windows.");
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException or System.Security.SecurityException)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>Whether a file can be created and removed in the stick's chart folder.</summary>
    public static bool CanWrite(USBStick stick)
    {
        try
        {
            var probe = Path.Combine(ChartRoot(stick) ?? stick.VolumeRoot, ".dorroren-access");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Flushes, dismounts and ejects the volume.</summary>
    public static bool Eject(string volumeRoot, out string error)
    {
        error = "";
        if (!OperatingSystem.IsWindows()) { error = "Ejecting needs Windows."; return false; }
        var path = @"\\.\" + volumeRoot.TrimEnd('\\', '/');
        using var handle = CreateFileW(path, 0xC0000000, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
        if (handle.IsInvalid) { error = new System.ComponentModel.Win32Exception().Message; return false; }
        foreach (var code in new uint[] { 0x00090018 /* lock */, 0x00090020 /* dismount */, 0x002D4808 /* eject */ })
            if (!DeviceIoControl(handle, code, IntPtr.Zero, 0, IntPtr.Zero, 0, out _, IntPtr.Zero))
            {
                error = new System.ComponentModel.Win32Exception().Message;
                return false;
            }
        return true;
    }

    private static string VolumeSerial(string root)
    {
        if (OperatingSystem.IsWindows() && GetVolumeInformationW(root, null, 0, out var serial, out _, out _, null, 0))
            return serial.ToString("X8");
        return root;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformationW(string root, char[]? name, int nameSize, out uint serial, out uint maxComponent, out uint flags, char[]? fs, int fsSize);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetDiskFreeSpaceW(string root, out uint sectorsPerCluster, out uint bytesPerSector, out uint freeClusters, out uint totalClusters);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(Microsoft.Win32.SafeHandles.SafeFileHandle device, uint code, IntPtr inBuffer, int inSize, IntPtr outBuffer, int outSize, out int returned, IntPtr overlapped);
}
