using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using DorroRen.Models;
using DorroRen.Services;

namespace DorroRen.ViewModels;

/// <summary>
/// State container that owns poll/download/verify orchestration and exposes
/// observables to the views.
/// </summary>
public sealed partial class AppState : ObservableObject
{
    // First run with two cycles available: hold off on Automatic just long
    // enough to give the customer a say in which cycle loads.
    private void ApplyFirstRunModeDefaultIfNeeded()
    {
        // This runs once per install. A mode the user chose themselves, an earlier evaluation, or
        // a missing cycle status all skip it. The flag is set before the two-cycle check, so a
        // first run with only one cycle never comes back here.
        if (_settings.HasUserSetMode || _settings.DidEvaluateFirstRunMode || _cycleStatus is null) return;
        _settings.DidEvaluateFirstRunMode = true;
        if (!CurrentCycleDownloadable || !NextCycleDownloadable) return;
        SetModeWithoutMarkingUserChoice(AutomationMode.Manual);
        // ReconcileModeWithCycleStatus reads this flag to flip back to Automatic once the next
        // cycle stops being downloadable.
        _settings.ModePendingRollover = true;
        AppLogger.Shared.Info("First run with two cycles available — starting in Manual so the cycle can be chosen; will switch to Automatic at the rollover");
    }

    // A pinned cycle that is no longer downloadable is cleared rather than
    // waited on. Once the next cycle stops being downloadable — the rollover
    // signal — a first-run Manual mode is switched back to Automatic.
    private void ReconcileModeWithCycleStatus()
    {
        // A pin is checked against the current and next cycles. Once neither matches, the pin is
        // dropped, so EffectiveTargetCycleId falls back to the served cycle.
        if (_settings.PinnedCycleId is { } pinned && !IsCycleDownloadable(pinned))
        {
            AppLogger.Shared.Info($"Cycle {pinned} is no longer downloadable — clearing the pinned cycle");
            _settings.PinnedCycleId = null;
        }

        // Still two cycles available, so no rollover has happened yet and the first-run Manual
        // mode is kept.
        if (NextCycleDownloadable) return;
        if (!_settings.ModePendingRollover) return;

        // The flag is cleared before the mode switch, so the switch back to Automatic happens only
        // once.
        _settings.ModePendingRollover = false;
        SetModeWithoutMarkingUserChoice(AutomationMode.Automatic);
        AppLogger.Shared.Info("Cycle rollover — one cycle available again, switching back to Automatic");
        // After the switch to Automatic, an auto-download is triggered straight away rather than
        // waiting for the next poll.
        TriggerAutoDownloadIfNeeded();
    }

    /// <summary>Launch the app at Windows startup.</summary>
    public bool LaunchAtStartup
    {
        get => StartupRegistration.IsEnabled;
        set { StartupRegistration.SetEnabled(value); Raise(nameof(LaunchAtStartup)); }
    }

    public bool NotifyCycleReadyDesktop
    {
        get => _settings.NotifyCycleReadyDesktop;
        set
        {
            _settings.NotifyCycleReadyDesktop = value; Raise(nameof(NotifyCycleReadyDesktop));
            // Desktop permission is requested only when turning the option on. Turning it off just
            // re-evaluates.
            if (value) DesktopNotifier.Shared.EnsurePermission();
            EvaluateReadyNotification();
        }
    }
    public bool NotifyCycleReadyEmail
    {
        get => _settings.NotifyCycleReadyEmail;
        set { _settings.NotifyCycleReadyEmail = value; Raise(nameof(NotifyCycleReadyEmail)); EvaluateReadyNotification(); }
    }
    public bool NotifyUpToDateDesktop
    {
        get => _settings.NotifyUpToDateDesktop;
        set
        {
            _settings.NotifyUpToDateDesktop = value; Raise(nameof(NotifyUpToDateDesktop));
            if (value) DesktopNotifier.Shared.EnsurePermission();
            EvaluateUpToDateNotification();
        }
    }
    public bool NotifyUpToDateEmail
    {
        get => _settings.NotifyUpToDateEmail;
        set { _settings.NotifyUpToDateEmail = value; Raise(nameof(NotifyUpToDateEmail)); EvaluateUpToDateNotification(); }
    }

    // ---- Settings pickers -------------------------------------------

    public IReadOnlyList<RegionInfo> AllRegions => RegionInfo.All;

    public bool IsRegionSelected(string slug) => _settings.SelectedRegions.Contains(slug);

    public List<ProductGroup> AvailableProducts => _session is not null
        ? ProductGroupInfo.AvailableFor(_session.Sku)
        : ProductGroupInfo.All.ToList();

    public bool IsProductSelected(string raw) => _settings.SelectedProducts.Contains(raw);

    // Fleet mode replaces the global Regions/Products pickers with
    // per-aircraft settings; outside fleet mode only US subscriptions
    // pick regions and products.
    public bool ShowProductsSection => !Fleet.Enabled && (_session?.Sku.StartsWith("us-", StringComparison.OrdinalIgnoreCase) ?? false);
    public bool ShowRegionsSection => !Fleet.Enabled && (_session?.Sku.StartsWith("us-", StringComparison.OrdinalIgnoreCase) ?? false);

    // ---- Settings layout -----------------------------------------------
    public bool ShowGlobalActivationSection => !Fleet.Enabled;

    // Any session country other than the US or Canada counts as European.
    private bool IsEuropeanMarket => _session?.Country is { } c && !c.Equals("USA", StringComparison.OrdinalIgnoreCase) && !c.Equals("CAN", StringComparison.OrdinalIgnoreCase) && c.Length > 0;

    public string AccountsSectionTitle => Fleet.Enabled ? "Your fleet" : "Your subscription";
    public string RegionsSectionTitle => IsEuropeanMarket ? "Countries" : "Regions";
    public string ProductsSectionTitle => IsEuropeanMarket ? "Map Layers" : "Products";

    // Lists the other activation codes on this account, so a customer with
    // more than one subscription can see the codes they could use.
    public bool ShowAccountCodesSection => !Fleet.Enabled && HasSession && HasOtherAccountCodes;
    public bool HasOtherAccountCodes => AccountCodeRows.Count > 0;

    private void RemoveAccountCode(string code)
    {
        // A null code is ignored.
        if (code is null) return;
        var list = _settings.ManualAccountCodes;
        // Removal ignores case, matching how the rows compare codes. The list is assigned back so
        // the settings setter sees the change.
        list.RemoveAll(c => string.Equals(c, code, StringComparison.OrdinalIgnoreCase));
        _settings.ManualAccountCodes = list;
        AppLogger.Shared.Info($"Removed activation code {MaskCode(code)} from this account's list.");
        RebuildAccountCodeRows();
    }

    private void RebuildAccountCodeRows()
    {
        var rows = new List<AccountCodeRowViewModel>();
        foreach (var code in _discoveredAccountCodes)
        {
            rows.Add(new AccountCodeRowViewModel
            {
                Code = code.Code,
                Subtitle = code.PlanDescription,
                IsActive = code.IsActive,
                IsManual = false,
                Remove = RemoveAccountCode,
            });
        }
        foreach (var entry in _settings.ManualAccountCodes)
        {
            // Manual entries are normalized before comparing, so spacing or format differences
            // don't create duplicate rows.
            var code = AccountCode.Normalize(entry);
            // Skip the active code and any code already listed.
            if (string.Equals(code, _settings.ActivationCode, StringComparison.OrdinalIgnoreCase)) continue;
            // Codes found on the server come first and take precedence. A manual entry that
            // matches one of them is dropped.
            if (rows.Any(r => string.Equals(r.Code, code, StringComparison.OrdinalIgnoreCase))) continue;
            rows.Add(new AccountCodeRowViewModel
            {
                Code = code,
                Subtitle = "Added by you",
                IsActive = true,
                IsManual = true,
                Remove = RemoveAccountCode,
            });
        }
        // The collection is cleared and refilled in place, so bound views keep the same instance.
        AccountCodeRows.Clear();
        foreach (var row in rows) AccountCodeRows.Add(row);
        Raise(nameof(ShowAccountCodesSection));
        Raise(nameof(HasOtherAccountCodes));
    }

    private async Task RefreshAccountCodesAsync()
    {
        // No activation code yet — nothing to list and nothing to call.
        var activeCode = _settings.ActivationCode;
        if (string.IsNullOrEmpty(activeCode))
        {
            // With no code, any list from a previous code is cleared rather than left showing.
            _discoveredAccountCodes = new List<AccountCode>();
            Ui(() => RebuildAccountCodeRows());
            return;
        }
        var discovered = await _api.GetAccountCodesAsync(activeCode).ConfigureAwait(false);
        // The result is applied on the UI thread, because the await above does not return to it.
        Ui(() =>
        {
            _discoveredAccountCodes = discovered;
            if (discovered.Count > 0) AppLogger.Shared.Info($"Found {discovered.Count} other activation code(s) on this account.");
            RebuildAccountCodeRows();
        });
    }

    /// <summary>
    /// Only offered once the list is long enough to be tedious to scroll.
    /// </summary>
    public bool ShowRegionSearch => RegionRows.Count > RegionSearchThreshold;

    public string RegionSearch
    {
        get => _regionSearch;
        set { if (Set(ref _regionSearch, value)) ApplyRegionSearch(); }
    }

    private void ApplyRegionSearch()
    {
        // An empty or whitespace-only term shows every row.
        var term = _regionSearch.Trim();
        VisibleRegionRows.Clear();
        foreach (var row in RegionRows)
        {
            // Already-checked rows stay visible regardless of the filter —
            // hiding a selection just because the list is filtered would
            // make it look like it had been unselected.
            if (term.Length == 0 || row.IsSelected || row.Title.Contains(term, StringComparison.OrdinalIgnoreCase))
                VisibleRegionRows.Add(row);
        }
    }

    public string EstimatedDownloadSizeText =>
        FileNameFormatter.FormatBytes(EstimatedDownloadSize);

    public bool HasSession => _session is not null;
    public string CachePath => AppPaths.Downloads;
    public bool IsChartDataPathCustom => !string.IsNullOrWhiteSpace(_settings.ChartDataPath);
    public bool ChartDataPathUnavailable => AppPaths.ChartDataRootUnavailable;
    public string ChartDataPathWarning => ChartDataPathUnavailable
        ? $"Can't reach {_settings.ChartDataPath} right now. Using the default location until it's back."
        : "";

    public void SetChartDataPath(string path)
    {
        // The old root is read before the setting changes, because ChartDataRoot follows the
        // setting.
        var previous = AppPaths.ChartDataRoot;
        // A null path is stored as an empty string, which means the default location. Data at the
        // previous location is left where it is.
        _settings.ChartDataPath = path ?? "";
        PreviousChartDataFolder = previous;
        AppLogger.Shared.Info($"Chart data location set to {(string.IsNullOrWhiteSpace(path) ? "the default" : path)} — previous data left at {previous}.");
        RaiseChartDataPathChanged();
    }

    public void ResetChartDataPath() => SetChartDataPath("");

    private void RaiseChartDataPathChanged()
    {
        Raise(nameof(CachePath));
        Raise(nameof(IsChartDataPathCustom));
        Raise(nameof(ChartDataPathUnavailable));
        Raise(nameof(ChartDataPathWarning));
        // This is fire-and-forget, so the size refresh does not block the caller.
        _ = FetchCacheSizeAsync();
    }

    /// <summary>
    /// Rebuilds the dynamic regions/products rows from the current session,
    /// cycle and selection state.
    /// </summary>
    private void RefreshSettingsRows()
    {
        // The regions the server says are valid for this account, or every
        // known region when it sent none.
        var validRegions = _session?.ValidRegions is { Count: > 0 } fromServer
            ? fromServer
            : RegionInfo.All.Select(r => r.Slug).ToList();
        var availableRegions = RegionInfo.All.Where(r => validRegions.Contains(r.Slug)).ToList();
        SyncRows(RegionRows, availableRegions.Select(r => r.Slug).ToList(), slug => new ToggleRowViewModel
        {
            Key = slug,
            Toggle = ToggleRegion,
        });

        // Per-region and per-product sizes are shown only when a non-empty manifest for the target
        // cycle is cached. Otherwise the size text is empty.
        var manifest = TargetCycleId is { } cycle && _fileSizes.TryGetValue(cycle, out var cached) && !cached.IsEmpty ? cached : null;
        // Only chart types that are both in the SKU and among the selected products are counted,
        // so region sizes follow the product choices.
        var manifestCategories = _session is not null
            ? FileSizeManifest.CategoriesForSKU(_session.Sku).Intersect(ProductGroupInfo.SelectedChartTypes(_settings.SelectedProducts)).ToList()
            : new List<ChartType>();

        foreach (var row in RegionRows)
        {
            row.Title = RegionInfo.DisplayFor(row.Key);
            // The selection is set silently, so rebuilding rows does not fire the toggle commands
            // again.
            row.SetSelectedSilent(_settings.SelectedRegions.Contains(row.Key));
            var bytes = manifest?.TotalBytes(new[] { row.Key }, manifestCategories) ?? 0;
            row.SizeText = bytes > 0 ? FileNameFormatter.FormatBytes(bytes) : "";
        }

        var availableProducts = AvailableProducts;
        SyncRows(ProductRows, availableProducts.Select(ProductGroupInfo.Raw).ToList(), raw => new ToggleRowViewModel
        {
            Key = raw,
            Toggle = ToggleProduct,
        });

        foreach (var row in ProductRows)
        {
            var group = ProductGroupInfo.FromRaw(row.Key);
            // An unknown or unnamed product key falls back to the raw key as its title.
            row.Title = (group.HasValue ? ProductGroupInfo.DisplayName(group.Value) : null) ?? row.Key;
            row.SetSelectedSilent(_settings.SelectedProducts.Contains(row.Key));
            // What the manifest says this product's chart types weigh across
            // the currently-selected regions; unknown until the manifest for
            // the target cycle is in.
            var bytes = manifest is not null && group.HasValue
                ? manifest.TotalBytes(_settings.SelectedRegions, ProductGroupInfo.ChartTypes(group.Value))
                : 0L;
            row.SizeText = bytes > 0 ? FileNameFormatter.FormatBytes(bytes) : "";
        }

        // The search is applied again after the rows sync, so new or removed rows show up in the
        // filtered view.
        ApplyRegionSearch();

        Raise(nameof(ShowProductsSection));
        Raise(nameof(ShowRegionsSection));
        Raise(nameof(ShowRegionSearch));
        Raise(nameof(RegionsSectionTitle));
        Raise(nameof(ProductsSectionTitle));
        Raise(nameof(EstimatedDownloadSizeText));
        Raise(nameof(HasSession));
    }

    /// <summary>
    /// Removes any row whose key's no longer wanted, adds any wanted key
    /// not already present, and reorders to match <paramref name="keys"/>
    /// — existing rows' identity (and their one-time commands) is reused
    /// whenever their key hasn't changed, so toggling a checkbox never
    /// rebuilds the row it's on.
    /// </summary>
    private static void SyncRows(ObservableCollection<ToggleRowViewModel> rows, List<string> keys, Func<string, ToggleRowViewModel> make)
    {
        // Removal runs backwards so that removing a row doesn't shift the indices still to be
        // visited.
        for (var i = rows.Count - 1; i >= 0; i--)
            if (!keys.Contains(rows[i].Key)) rows.RemoveAt(i);
        foreach (var key in keys)
            if (!rows.Any(r => r.Key == key)) rows.Add(make(key));
        for (var desired = 0; desired < keys.Count; desired++)
        {
            var current = -1;
            for (var i = 0; i < rows.Count; i++)
                if (rows[i].Key == keys[desired]) { current = i; break; }
            // Each pass fixes one position, and earlier positions are already correct. So a row is
            // only moved forward into its place, never past a row that is already placed.
            if (current >= 0 && current != desired) rows.Move(current, desired);
        }
    }

    // ---- Commands: mirrors the web's user actions ------------------

    public ICommand NavigateCommand { get; }
    public ICommand VerifyCommand { get; }
    public ICommand StartDownloadCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand LoadCurrentCommand { get; }
    public ICommand RetryStickCommand { get; }
    public ICommand ClearCacheCommand { get; }
    public ICommand DismissDropErrorCommand { get; }
    public ICommand PollNowCommand { get; }
    public ICommand OpenUrlCommand { get; }
    public ICommand EmailSupportCommand { get; }
    public ICommand ShowLogInExplorerCommand { get; }
    public ICommand CheckStickAccessCommand { get; }
    public ICommand OpenWindowsSecurityCommand { get; }
    public ICommand EjectStickCommand { get; }
    public ICommand ToggleRegionCommand { get; }
    public ICommand ToggleProductCommand { get; }
    public ICommand ChooseCycleCommand { get; }
    public ICommand DismissOptionalUpdateCommand { get; }
    public ICommand SetAutomationModeCommand { get; }
    public ICommand NavigateToAircraftCommand { get; }
    public ICommand OpenSpaceFixSettingsCommand { get; }

    /// <summary>
    /// Every phase other than the four end states counts as syncing.
    /// </summary>
    public bool IsSyncing => SyncPhase is
        not DownloadPhase.Idle and not DownloadPhase.Complete and not DownloadPhase.Failed and not DownloadPhase.Cancelled;

    private string? CurrentCycleId => _cycleStatus?.Current?.Cycle;
    private string? NextCycleId => _cycleStatus?.Next?.Cycle;
    /// <summary>
    /// With no status, no current entry, or no availability, this is false.
    /// </summary>
    private bool CurrentCycleDownloadable => _cycleStatus?.Current?.Availability is { } a && CycleAvailabilityInfo.IsDownloadable(a);
    private bool NextCycleDownloadable => _cycleStatus?.Next?.Availability is { } a && CycleAvailabilityInfo.IsDownloadable(a);

    // Without a cycle status yet, a stored session counts as downloadable.
    private bool AnyCycleDownloadable => _cycleStatus?.ServedCycleId is not null || (_cycleStatus is null && _session is not null);

    /// <summary>
    /// The cycle the server serves, falling back to the stored session's
    /// cycle when there is no cycle status.
    /// </summary>
    private string? TargetCycleId => _cycleStatus?.ServedCycleId ?? _session?.CycleId;

    /// <summary>
    /// Whether `cycleId` is the current or next cycle and that cycle's own
    /// status entry says it's downloadable now.
    /// </summary>
    private bool IsCycleDownloadable(string cycleId) =>
        (cycleId == CurrentCycleId && CurrentCycleDownloadable) ||
        (cycleId == NextCycleId && NextCycleDownloadable);

    /// <summary>
    /// The pinned cycle, if set and still downloadable — falls through to
    /// the target cycle otherwise, so a dead/unset pin never behaves
    /// differently from no pin at all.
    /// </summary>
    public string? EffectiveTargetCycleId =>
        _settings.PinnedCycleId is { } pinned && IsCycleDownloadable(pinned)
            ? pinned : TargetCycleId;

    /// <summary>
    /// What the automatic branch should be writing right now, or null when
    /// it should stay out of it entirely. In Automatic mode: the next
    /// cycle, as soon as it exists. In Manual mode: the effective target
    /// cycle, but only once the customer's started a load this session.
    /// </summary>
    public string? AutoWriteTargetCycleId
    {
        get
        {
            if (AutomationMode == AutomationMode.Automatic)
                return NextCycleDownloadable ? NextCycleId : null;
            // In Manual mode the automatic branch writes nothing until the customer starts a load
            // this session.
            if (!_manualLoadRequestedThisSession) return null;
            return EffectiveTargetCycleId;
        }
    }

    /// <summary>
    /// Automatic mode set but nothing to write.
    /// </summary>
    public bool StickNeedsManualLoad => AutomationMode == AutomationMode.Automatic && AutoWriteTargetCycleId is null;

    /// <summary>
    /// This can only be true in Manual mode before a load was requested. In Automatic mode a null
    /// target already makes StickNeedsManualLoad true.
    /// </summary>
    public bool IsAutoLoadArmed => AutoWriteTargetCycleId is null && !StickNeedsManualLoad;

    /// <summary>
    /// Per-stick status copy for a valid stick with nothing actionable to
    /// do about it yet.
    /// </summary>
    private string AutoLoadReadyText(USBStick? stick = null)
    {
        // The order of checks matters. A stick that already holds the target shows no text, and
        // that check must come before any "set to load" wording.
        if (AutoWriteTargetCycleId is { } target && (stick?.LoadedCycleId == target)) return "";
        // An up-to-date stick with no target yet waits for the next cycle. This check relies on a
        // stored inspection for that stick id.
        if (AutoWriteTargetCycleId is null && stick is not null && _stickInspection.TryGetValue(stick.Id, out var inspection) && inspection == StickInspection.UpToDate)
            return "This stick will be automatically loaded with the next cycle when it becomes available.";
        if (AutoWriteTargetCycleId is { } queuedFor)
            return _downloadedCycles.Contains(queuedFor) ? $"Set to load cycle {queuedFor}." : "USB Stick load will start after download begins.";
        // With both cycles downloadable and no target, the customer has to pick one. This check
        // comes before the Manual-mode wording.
        if (CurrentCycleDownloadable && NextCycleDownloadable)
            return "Choose a cycle above to load this stick.";
        if (AutomationMode == AutomationMode.Manual && AnyCycleDownloadable)
        {
            if (ShowsDownloadAction(CurrentCycleId) || ShowsDownloadAction(NextCycleId))
                return !_downloadedCycles.Contains(EffectiveTargetCycleId ?? "")
                    ? "Press Download above to load this stick."
                    : "Press Load to USB Stick above to load this stick.";
            return _serverUnreachable
                ? "Can't reach BririRio. This stick will load once the connection is back."
                : "Waiting for a cycle to become available.";
        }
        return "Auto-load armed, waiting for the next cycle.";
    }

    /// <summary>
    /// Whether a download can be started right now.
    /// </summary>
    public bool CanStartDownload =>
        !string.IsNullOrEmpty(_settings.ActivationCode) &&
        AnyCycleDownloadable &&
        !IsSyncing &&
        (_session is null || _settings.SelectedRegions.Count > 0);

    public bool CanToggleFleetMode => !IsSyncing;

    /// <summary>
    /// Everything `CanStartDownload` checks, with the fail reason spelled
    /// out instead of just false.
    /// </summary>
    public string? DownloadBlockedReason
    {
        get
        {
            if (string.IsNullOrEmpty(_settings.ActivationCode)) return "Verify your activation code first.";
            if (!AnyCycleDownloadable) return "This cycle isn't ready to download yet.";
            if (_session is not null && _settings.SelectedRegions.Count == 0) return "Select at least one region in Settings.";
            return null;
        }
    }

    public string? StartBlockedReason
    {
        get
        {
            if (string.IsNullOrEmpty(_settings.ActivationCode)) return "Verify your activation code first.";
            // Unlike DownloadBlockedReason, a missing session blocks a start here.
            if (_session is null) return "This cycle isn't ready to download yet.";
            if (_settings.SelectedRegions.Count == 0) return "Select at least one region in Settings.";
            // A start needs at least one stick with a valid format.
            if (!_usb.Sticks.Any(s => s.IsValidFormat)) return "Insert a USB stick to write.";
            return null;
        }
    }

    public long EstimatedDownloadSize
    {
        get
        {
            // Measured from the manifest once the target cycle's sizes are
            // known — until then, a fixed per-region estimate.
            if (TargetCycleId is { } cycle && _fileSizes.TryGetValue(cycle, out var manifest) && !manifest.IsEmpty && _session is not null)
            {
                var categories = FileSizeManifest.CategoriesForSKU(_session.Sku)
                    .Intersect(ProductGroupInfo.SelectedChartTypes(_settings.SelectedProducts)).ToList();
                // Vector-map tiles are added on top of the chart files.
                return manifest.TotalBytes(_settings.SelectedRegions, categories) + VectorBytesEstimate;
            }
            // Without a session the flag is false, so the non-VFR estimate is used.
            var isForeignFlightPlan = _session?.IsVFROnly == true;
            return RegionFilter.FallbackEstimatedBytes(_settings.SelectedRegions.Count, isForeignFlightPlan)
                + VectorBytesEstimate;
        }
    }

    private long VectorBytesEstimate =>
        TargetCycleId is { } cycle && _vectorBytes.TryGetValue(cycle, out var bytes) ? bytes : 0;

    public string SyncSummaryLine
    {
        get
        {
            var cycleId = TargetCycleId ?? "—";
            if (Fleet.Enabled)
            {
                var aircraft = Fleet.Roster.Count(a => a.IsFilledIn);
                var assigned = _usb.Sticks.Count(s => AssignedTailFor(s) is not null);
                // Only aircraft that are filled in, and sticks that have an assigned tail, are
                // counted.
                return $"{aircraft} aircraft · Cycle {cycleId} · {assigned} stick{(assigned == 1 ? "" : "s")} assigned · v{Telemetry.AppVersion}";
            }
            var regions = _settings.SelectedRegions.Count;
            var category = _session?.IsVFRIFR == true ? "VFR + IFR" : "VFR";
            return $"{regions} region{(regions == 1 ? "" : "s")} · Cycle {cycleId} · {category} · ~{FileNameFormatter.FormatBytes(EstimatedDownloadSize)} · v{Telemetry.AppVersion}";
        }
    }

    /// <summary>
    /// This falls back to the current cycle tile unless the last sync was for the next cycle.
    /// </summary>
    private CycleTileViewModel SyncingTile => _lastSyncCycle is not null && _lastSyncCycle == NextCycleId ? NextCycle : CurrentCycle;

    private double ComputeDownloadFraction()
    {
        var totalUnique = _completedFiles + _skippedPaths.Count;
        // The file count is the only way to reach exactly 1. Skipped paths count as done because
        // they are already local.
        if (_totalFiles > 0 && totalUnique >= _totalFiles) return 1;
        // Byte-weighted when the total size is known, count-based otherwise;
        // never reports 100% until the file count confirms the whole
        // bundle is local.
        if (_totalBytes > 0) return Math.Min(0.99, (double)_downloadedBytesTotal / _totalBytes);
        // With no known file count the result is 0, not a division by zero.
        return _totalFiles > 0 ? Math.Min(0.99, (double)totalUnique / _totalFiles) : 0;
    }

    public double DownloadFraction => ComputeDownloadFraction();

    /// <summary>
    /// While downloading, zero transferred bytes means every file so far was already in the cache.
    /// </summary>
    public bool IsVerifyingCacheOnly => SyncPhase == DownloadPhase.Downloading && _transferredBytes == 0;

    public long LocalCacheSize { get; private set; }

    /// <summary>
    /// Free space check. A caller may supply its own free-space number in
    /// place of `stick.AvailableCapacity`; this never touches the disk itself.
    /// </summary>
    private bool StickHasSpace(USBStick stick, long? availableOverride = null)
    {
        var requiredBytes = ExactStickFootprint(stick);
        // A zero footprint (nothing to copy) always fits.
        if (requiredBytes == 0) return true;
        // Without the scan there isn't enough information to judge.
        if (!stick.ExistingBytesScanned) return true;
        // Chart bytes already on the stick count as free space, since those files are rewritten
        // rather than added to. For example, 2 GB free plus 1 GB of existing charts covers a 3 GB
        // footprint.
        return (availableOverride ?? stick.AvailableCapacity) + stick.ExistingChartBytes >= requiredBytes;
    }

    /// <summary>
    /// Drops the per-stick footprint/segment caches whenever the filtered
    /// file list they were computed from has changed.
    /// </summary>
    private void InvalidateDerivedCachesIfStale()
    {
        var current = AllFilteredFiles();
        // This is a reference check, not a content check. Any new list instance clears both
        // caches, even one with the same files. A list that is changed in place keeps the old
        // totals.
        if (ReferenceEquals(current, _derivedCacheSourceFiles)) return;
        _derivedCacheSourceFiles = current;
        _segmentsCache.Clear();
        _footprintCache.Clear();
    }

    /// <summary>
    /// A stick's exact on-disk need: every filtered file rounded up to the
    /// stick volume's own allocation-unit size. Memoized per vector vendor and cluster size.
    /// </summary>
    private long ExactStickFootprint(USBStick stick)
    {
        InvalidateDerivedCachesIfStale();
        // The cluster size is clamped to at least 1 byte, so a zero or failed lookup can't divide
        // by zero. With a 1-byte cluster the rounding step leaves sizes unchanged.
        var clusterBytes = Math.Max(UsbDetector.AllocationClusterBytes(stick.VolumeRoot), 1L);
        // The cache is keyed by vector vendor and cluster size, because within one filtered file
        // list those are the only per-stick inputs to the total. It has already been cleared above
        // if the file list changed.
        if (_footprintCache.TryGetValue((stick.VectorVendor, clusterBytes), out var cached)) return cached;
        long total = 0;
        foreach (var f in AllFilteredFiles())
        {
            // Files for another vendor's vector maps are never copied to this stick.
            if (f.VectorVendor is { } v && v != stick.VectorVendor) continue;
            var size = f.SizeBytes;
            // Files with zero or negative size add nothing and are not counted as a cluster.
            if (size <= 0) continue;
            // Rounds each file up to whole clusters. For example, with 4096-byte clusters a
            // 5000-byte file takes (5000 + 4095) / 4096 = 2 clusters, which is 8192 bytes on the
            // stick. Summing the raw sizes would understate what the stick needs.
            total += (size + clusterBytes - 1) / clusterBytes * clusterBytes;
        }
        _footprintCache[(stick.VectorVendor, clusterBytes)] = total;
        return total;
    }

    private void OpenSpaceFixSettings(string target)
    {
        Navigate(Screen.Settings);
        // Any target other than "products" scrolls to regions.
        if (target == "products") ScrollSettingsToProductsRequested?.Invoke();
        else ScrollSettingsToRegionsRequested?.Invoke();
    }
}
