/*
 * Keeps the on-disk cache and the cached customer session in step with the view model. Sizes are
 * summed on a pool thread and published through the dispatcher, and stick ledgers not written for
 * 180 days are deleted. The cached session is stored as one JSON file: it is read back with
 * CustomerSession.Parse and rewritten with ToJson. One chart file can be rebuilt from the last
 * sync cycle. Grouped Raise helpers notify bound views, and the enumeration helpers turn
 * filesystem errors into empty or zero results.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DorroRen.Models;
using DorroRen.Services;

namespace DorroRen.ViewModels
{
    public sealed partial class AppState : ObservableObject
    {
        /// <summary>
        /// Adds up the sizes of the downloads, session cache, fleet sessions and stick ledgers on a
        /// pool thread. Any exception makes the whole total 0 rather than a partial sum.
        /// </summary>
        public async Task FetchCacheSizeAsync()
        {
            long bytes = await Task.Run(() =>
            {
                try
                {
                    long n = 0;
                    if (Directory.Exists(AppPaths.Downloads))
                        n += DorroRen.Services.UsbDetector.DirectorySize(AppPaths.Downloads);
                    if (File.Exists(AppPaths.SessionCacheFile))
                        n += new FileInfo(AppPaths.SessionCacheFile).Length;
                    if (Directory.Exists(AppPaths.FleetSessionsDir))
                        n += DorroRen.Services.UsbDetector.DirectorySize(AppPaths.FleetSessionsDir);
                    if (Directory.Exists(AppPaths.StickLedgersDir))
                        n += DorroRen.Services.UsbDetector.DirectorySize(AppPaths.StickLedgersDir);
                    return n;
                }
                catch { return 0; }
            }).ConfigureAwait(false);
            // ConfigureAwait(false) can resume off the UI thread, so the update goes through Ui.
            // LocalCacheSizeText is raised as well because it is computed from LocalCacheSize.
            Ui(() => { LocalCacheSize = bytes; Raise(nameof(LocalCacheSize)); Raise(nameof(LocalCacheSizeText)); });
        }
        /// <summary>
        /// This property raises no notification of its own and relies on the Raise call in
        /// FetchCacheSizeAsync.
        /// </summary>
        public string LocalCacheSizeText => FileNameFormatter.FormatBytes(LocalCacheSize);

        /// <summary>
        /// Uses UTC both for the cutoff and for the write times. A ledger last written 200 days ago
        /// is deleted, while one written 179 days ago is kept.
        /// </summary>
        private static void SweepStaleStickLedgers()
        {
            try
            {
                var cutoff = DateTime.UtcNow - TimeSpan.FromDays(180);
                if (!Directory.Exists(AppPaths.StickLedgersDir)) return;
                int removed = 0;
                foreach (var f in Directory.EnumerateFiles(AppPaths.StickLedgersDir))
                    try { if (File.GetLastWriteTimeUtc(f) < cutoff) { File.Delete(f); removed++; } } catch { }
                if (removed > 0) AppLogger.Shared.Info($"Swept {removed} stick validation ledger(s) older than 180 days.");
            }
            catch (Exception ex) { AppLogger.Shared.Warn("Stick ledger sweep failed: " + ex.Message); }
        }

        // --- Cache ---
        private CustomerSession? LoadCachedSession()
        {
            try
            {
                if (!File.Exists(AppPaths.SessionCacheFile)) return null;
                // The using disposes the JsonDocument once Parse returns. Read or JSON errors
                // return null, which callers treat as having no cached session.
                using var root = JsonDocument.Parse(File.ReadAllText(AppPaths.SessionCacheFile));
                return CustomerSession.Parse(root.RootElement);
            }
            catch { return null; }
        }
        /// <summary>
        /// Only forwards to LoadCachedSession and does no dispatching of its own.
        /// </summary>
        private CustomerSession? LoadCachedSessionOnUi() => LoadCachedSession();
        private void SaveSessionCache(CustomerSession session)
        {
            // Overwrites the whole file each time. A failure is logged, not thrown, so the
            // caller's flow continues.
            try { File.WriteAllText(AppPaths.SessionCacheFile, session.ToJson()); }
            catch (Exception ex) { AppLogger.Shared.Warn("Failed to cache session: " + ex.Message); }
        }
        private void ClearSessionCache()
        {
            try { if (File.Exists(AppPaths.SessionCacheFile)) File.Delete(AppPaths.SessionCacheFile); }
            catch { }
        }

        private async Task<ChartFile?> RefreshFileByPathAsync(string relativePath)
        {
            // Needs both a session and a completed sync cycle; without either there is nothing to
            // resolve against.
            if (_session is null || _lastSyncCycle is null) return null;
            try
            {
                // Fetches fresh customer data for the last cycle and reuses that cycle's cached
                // digest if one exists. Vector URLs come from the cycle status, or are empty.
                // Returns the first file whose relative path is exactly equal (case-sensitive), or
                // null.
                var session = await _api.GetCustomerAsync(_settings.ActivationCode, _lastSyncCycle).ConfigureAwait(false);
                var dm = _digests.TryGetValue(_lastSyncCycle, out var cached) ? cached : null;
                var vectors = _cycleStatus?.VectorURLs(_lastSyncCycle) ?? [];
                return URLPathParser.ParseAllChartFiles(session, vectors, dm)
                    .FirstOrDefault(f => f.RelativePath == relativePath);
            }
            catch { return null; }
        }

        // --- Background reprobing ---
        private static readonly TimeSpan StickMissingGrace = TimeSpan.FromSeconds(12);
        /// <summary>
        /// Requires an uppercase letter or digit first, then at least eight more of uppercase
        /// letters, digits or hyphens, so at least 9 characters. "ABCD-1234" matches; "abcd-1234"
        /// does not.
        /// </summary>
        private static readonly Regex CodeRegex = new("^[A-Z0-9][A-Z0-9-]{8,}$", RegexOptions.Compiled);
        private static readonly TimeSpan NotifyDebounce = TimeSpan.FromSeconds(3);

        // --- UI dispatch ---
        private static void Ui(Action a)
        {
            // Runs inline when there is no Application or when already on the UI thread. Otherwise
            // BeginInvoke queues the action and returns without waiting.
            var d = Application.Current?.Dispatcher;
            if (d is null || d.CheckAccess()) a(); else d.BeginInvoke(a);
        }
        private static void UiSync(Action a)
        {
            var d = Application.Current?.Dispatcher;
            // Unlike Ui, Invoke blocks the caller until the action has run on the UI thread.
            if (d is null || d.CheckAccess()) a(); else d.Invoke(a);
        }

        // --- Helpers ---
        private static string FormatDates(string start, string end)
        {
            // Both dates must be exact yyyy-MM-dd to be reformatted as "d MMM yyyy" in the
            // invariant culture. If either fails to parse, the raw strings are joined unchanged.
            if (string.IsNullOrEmpty(start) || string.IsNullOrEmpty(end))
                return "Dates unavailable";
            var c = System.Globalization.CultureInfo.InvariantCulture;
            if (DateTime.TryParseExact(start, "yyyy-MM-dd", c, System.Globalization.DateTimeStyles.None, out var s)
                && DateTime.TryParseExact(end, "yyyy-MM-dd", c, System.Globalization.DateTimeStyles.None, out var e))
                return s.ToString("d MMM yyyy", c) + " through " + e.ToString("d MMM yyyy", c);
            return start + " through " + end;
        }
        private static string FormatValidityWindow(string start, string end)
        {
            var c = System.Globalization.CultureInfo.InvariantCulture;
            // Uses lenient TryParse and returns an empty string if either date fails, so a binding
            // shows nothing instead of a partial range.
            if (!DateTime.TryParse(start, c, System.Globalization.DateTimeStyles.None, out var s)) return "";
            if (!DateTime.TryParse(end, c, System.Globalization.DateTimeStyles.None, out var e)) return "";
            return $"Valid {s.ToString("d MMM", c)} – {e.ToString("d MMM", c)}";
        }
        /// <summary>
        /// The try wraps only the call that starts enumeration; a missing or inaccessible directory
        /// gives an empty sequence.
        /// </summary>
        private static IEnumerable<string> SafeDirs(string dir)
        {
            try { return Directory.EnumerateDirectories(dir); }
            catch { return []; }
        }
        private static IEnumerable<string> SafeFiles(string dir)
        {
            try { return Directory.EnumerateFiles(dir); }
            catch { return []; }
        }
        private static IEnumerable<string> SafeFilesRec(string dir)
        {
            try { return Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories); }
            catch { return []; }
        }
        /// <summary>
        /// A missing or unreadable file counts as 0 bytes.
        /// </summary>
        private static long SafeLen(string p)
        {
            try { return new FileInfo(p).Length; } catch { return 0; }
        }
        private void RaiseNav()
        {
            Raise(nameof(IsDashboard)); Raise(nameof(IsSettings)); Raise(nameof(IsHelp));
            Raise(nameof(IsLog)); Raise(nameof(IsAircraftScreen));
        }
        /// <summary>
        /// Also calls RaiseRegionBanners, so the region banners refresh with the account change.
        /// </summary>
        private void RaiseAccount()
        {
            Raise(nameof(AccountLine)); Raise(nameof(ActivationCodeMasked)); Raise(nameof(InUseActivationCode));
            Raise(nameof(AvailableProducts));
            Raise(nameof(HasSupportCode)); Raise(nameof(SupportCodeText));
            Raise(nameof(SubscriptionCycleText)); Raise(nameof(SubscriptionExpiresText)); Raise(nameof(SubscriptionSerialText));
            Raise(nameof(HasSession)); Raise(nameof(ShowNoActivationBanner));
            Raise(nameof(ShowProductsSection)); Raise(nameof(ShowRegionsSection));
            Raise(nameof(ShowAccountCodesSection)); Raise(nameof(HasOtherAccountCodes));
            Raise(nameof(RegionsSectionTitle)); Raise(nameof(ProductsSectionTitle));
            Raise(nameof(ShowRegionSearch));
            RaiseRegionBanners();
        }
        /// <summary>
        /// Covers the update-related flags and UpdateUrl together, so the banner, blocker and toast
        /// refresh as one set.
        /// </summary>
        private void RaiseVersion()
        {
            Raise(nameof(VersionState)); Raise(nameof(ShowUpdateBanner));
            Raise(nameof(ShowUnsupportedBlocker)); Raise(nameof(ShowOptionalUpdateToast));
            Raise(nameof(UpdateUrl));
        }
        private void RaiseDerived()
        {
            Raise(nameof(IsSyncing)); Raise(nameof(CanStartDownload));
            Raise(nameof(DownloadBlockedReason)); Raise(nameof(StartBlockedReason));
            Raise(nameof(EstimatedDownloadSize)); Raise(nameof(SyncSummaryLine));
            Raise(nameof(IsAutoLoadArmed)); Raise(nameof(DownloadFraction));
            Raise(nameof(IsVerifyingCacheOnly)); Raise(nameof(CanToggleFleetMode));
            // Makes WPF query CanExecute again, so command-bound buttons pick up the new sync
            // state.
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
