using System.Collections.Generic;

namespace DorroRen.Models
{
    /// <summary>
    /// Progress report from <see cref="ChartSyncEngine"/> to the UI.
    /// Each variant is a sealed record nested under this abstract base.
    /// </summary>
    public abstract record EngineUpdate
    {
        /// <summary>
        /// FailReason defaults to null, so a phase change with no failure to report can leave it
        /// out.
        /// </summary>
        public sealed record PhaseChanged(DownloadPhase Phase, string? FailReason = null) : EngineUpdate;

        /// <summary>
        /// ResumeOffset defaults to 0, so a download that starts from the first byte can omit it.
        /// </summary>
        public sealed record DownloadStarted(
            string      Path,
            string      Filename,
            ChartType      Dataset,
            long        Total,
            long        ResumeOffset = 0) : EngineUpdate;

        public sealed record DownloadProgress(
            string Path,
            long   Received,
            long   Total) : EngineUpdate;

        public sealed record DownloadComplete(string Filename) : EngineUpdate;

        public sealed record DownloadFailed(
            string Filename,
            string Reason,
            string Url) : EngineUpdate;

        public sealed record DownloadSkipped(string Path, long Bytes) : EngineUpdate;

        public sealed record VerificationFailed(
            string Filename,
            string Reason) : EngineUpdate;

        public sealed record WritePurging(
            string Stick,
            int    Removed,
            bool   Done) : EngineUpdate;

        /// <summary>
        /// One-shot pre-pass announcing which sticks are about to be checked.
        /// </summary>
        public sealed record WritePurgeQueued(
            IReadOnlyList<string> Sticks) : EngineUpdate;

        // Per-stick write events carry the stick name so two destinations
        // written in parallel can be told apart.

        public sealed record WriteCurrentDataset(
            string      Stick,
            ChartType      Dataset,
            string?     FileName,
            double      FileFraction) : EngineUpdate;

        public sealed record WriteOverallProgress(
            string Stick,
            long   BytesWritten,
            long   RealBytesWritten,
            long   TotalBytes,
            int    FilesDone,
            int    FilesTotal) : EngineUpdate;

        /// <summary>
        /// Throughput sample for one stick.
        /// </summary>
        public sealed record WriteSpeed(
            string Stick,
            double BytesPerSecond) : EngineUpdate;

        /// <summary>
        /// Per-stick verification progress. Fraction is 0..1.
        /// </summary>
        public sealed record WriteVerifying(
            string Stick,
            string FileName,
            int    VerifiedFiles,
            int    TotalFiles,
            double Fraction) : EngineUpdate;

        public sealed record WriteComplete(
            string Stick,
            int    FilesCopied,
            int    FilesAlreadyCurrent,
            long   BytesCopied,
            double Seconds) : EngineUpdate;

        public sealed record WriteFailed(string Stick, StickLoadFailure Reason) : EngineUpdate;

        public sealed record Complete(SyncSummary Summary) : EngineUpdate;

        /// <summary>
        /// Error carries only a message, unlike the failure records above, which also name the file
        /// or stick concerned.
        /// </summary>
        public sealed record Error(string Message) : EngineUpdate;
    }
}
