using System;

namespace DorroRen.Models
{
    // Post-write verification result for a USB stick.
    public sealed class USBWriteResult
    {
        // Hardware identity (VID/PID/serial[/label]) when the connected drive is under a tracked
        // stick, else the mount-relative path. Lets the summary report name physical sticks, not
        // just D:/E: drive letters.
        public string StickId { get; init; } = "";
        /// <summary>
        /// Empty string rather than null when the volume has no label.
        /// </summary>
        public string VolumeName { get; init; } = "";
        public long CapacityBytes { get; init; }
        public long FreeBytes { get; init; }
        /// <summary>
        /// Display text only; no logic here branches on it.
        /// </summary>
        public string Format { get; init; } = "";       // human-readable, e.g. "FAT32"

        public int FilesWritten { get; init; }
        public long BytesWritten { get; init; }

        // Wall-clock duration of the write, used to compute avg write speed.
        public double Duration { get; init; }
        /// <summary>
        /// Duration is floored at 0.001 so a zero or tiny duration never divides by zero. Example:
        /// 50,000,000 bytes over 10 seconds gives 5.0 MB/s.
        /// </summary>
        public double AvgWriteSpeedMBps
            => BytesWritten / Math.Max(Duration, 0.001) / 1_000_000.0;

        // True when verification ran AND every file matched.
        public bool Validated { get; init; }

        /// <summary>
        /// Null when the write raised no error; Validated can still be false.
        /// </summary>
        public string? Error { get; init; }
    }
}
