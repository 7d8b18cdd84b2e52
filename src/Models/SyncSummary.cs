using System.Collections.Generic;

namespace DorroRen.Models
{
    // Final result of a completed sync run, shown in the completion card. FilesWrittenPerStick
    // uses USB volume names as keys ("EFIS-A", "Disk D:") mapped to file counts.
    public sealed class SyncSummary
    {
        /// <summary>
        /// Counts only downloads that succeeded; failures are listed in FailedFiles.
        /// </summary>
        public int FilesDownloaded { get; init; }
        // Files present in the cache but not in the signed manifest. Shown as a neutral
        // "N skipped", not an error.
        public int SkippedFiles { get; init; }
        /// <summary>
        /// Keys are volume names, so two sticks with the same label would share one entry.
        /// </summary>
        public Dictionary<string, int> FilesWrittenPerStick { get; init; } = new();
        /// <summary>
        /// Seconds, unlike the per-stick USBWriteResult.Duration, which has no unit stated.
        /// </summary>
        public double Duration { get; init; }    // seconds

        // Post-write verification result, one entry per verified stick.
        public List<USBWriteResult> UsbResults { get; init; } = new();

        // Files that failed to download (network error, etc.)
        public List<FailedFile> FailedFiles { get; init; } = new();

        // Cycle this run carried (e.g. "cycle-2026-05"); empty when no code was entered.
        public string CycleId { get; init; } = "";

        // True when every chart on screen is now served: the flyer can stop checking entirely.
        public bool FullyCached { get; init; } = true;
    }
}
