/*
 * Central view-model state: the constructor loads the settings first, builds the server client,
 * USB watcher, sync engine, poller and fleet state from them, and wires the commands to private
 * handlers. OnLaunch starts the USB watcher and then runs startup in a fixed order: bootstrap, the
 * status-driven refresh, cache size, account codes, the ledger sweep, the version check and the
 * session's digests. Poller results and USB changes are passed through Ui before they touch this
 * state. Every status change ends in AfterStatusChanged, which reapplies the mode rules, rebuilds
 * rows and tiles and only then starts automatic downloads or writes.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using DorroRen.Models;
using DorroRen.Services;

namespace DorroRen.ViewModels;

// The core: construction, services, screens, account, settings pickers and the commands.
public sealed partial class AppState : ObservableObject
{
    private const int RegionSearchThreshold = 12;

    private readonly AppSettings _settings;
    private readonly ServerApi _api;
    private readonly UsbDetector _usb = new();
    private readonly ChartSyncEngine _engine = new();
    private readonly Telemetry _telemetry;
    private readonly CyclePoller _poller;

    private CustomerSession? _session;
    private CycleStatus? _cycleStatus;
    /// <summary>
    /// Keyed by cycle id; each inner map runs from a file's relative path to its digest.
    /// EnsureDigestsAsync fills a cycle once, and the cache check and the file list both read it.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, FileDigest>> _digests = new();
    /// <summary>
    /// Filled together with _vectorBytes from the same sizes reply, one entry per cycle.
    /// </summary>
    private readonly Dictionary<string, FileSizeManifest> _fileSizes = new();
    private readonly Dictionary<string, long> _vectorBytes = new();
    /// <summary>The session each cycle's run was started with, for building its file list.</summary>
    private readonly Dictionary<string, CustomerSession> _cycleSessions = new();
    private List<AccountCode> _discoveredAccountCodes = new();
    private string _regionSearch = "";
    private bool _serverUnreachable;
    /// <summary>
    /// Set by the manual load and cycle-choice commands; held only in memory, so it is false again
    /// after a restart.
    /// </summary>
    private bool _manualLoadRequestedThisSession;
    /// <summary>
    /// Hides only the optional-update toast; the update banner still shows while an optional update
    /// exists.
    /// </summary>
    private bool _optionalUpdateDismissed;
    private Screen _screen = Screen.Dashboard;

    public AppState()
    {
        // Loaded before anything else because the chart path provider, the server URL and the
        // poller's code reader all read these settings.
        _settings = AppSettings.Load(AppPaths.SettingsFile);
        // A lambda rather than a value, so AppPaths sees a later change of ChartDataPath without
        // registering again.
        AppPaths.UseChartDataRootProvider(() => _settings.ChartDataPath);
        _api = new ServerApi(_settings.ServerUrl);
        _telemetry = new Telemetry(_api);
        // The poller reads the activation code through the lambda on every poll. Its result goes
        // through Ui: a null status means the server couldn't be reached, and any other status is
        // applied.
        _poller = new CyclePoller(_api, () => _settings.ActivationCode, status => Ui(() => { if (status is null) MarkServerUnreachable(); else ApplyPolledStatus(status); }), TimeSpan.FromMinutes(15));
        // Fleet reads _usb.Sticks through a lambda on each use, so it always sees the list the
        // latest scan swapped in.
        Fleet = new FleetState(_settings, _api, () => _usb.Sticks);
        Fleet.PropertyChanged += (_, _) => Ui(() => { Raise(nameof(SyncSummaryLine)); RefreshTiles(); });
        CurrentCycle = new CycleTileViewModel { IsCurrent = true, Title = "Current Cycle" };
        NextCycle = new CycleTileViewModel { IsCurrent = false, Title = "Next Cycle" };

        // The parameter is parsed by name into a Screen; a string that names no screen is ignored.
        NavigateCommand = new RelayCommand(p => { if (Enum.TryParse<Screen>(p?.ToString(), out var s)) Navigate(s); });
        // Disabled while a verification runs, so a second click can't start an overlapping one.
        VerifyCommand = new RelayCommand(() => _ = VerifyCodeAsync(), () => !IsVerifying);
        StartDownloadCommand = new RelayCommand(() =>
        {
            // Marked before the run starts, so the flag is already set when the sync code reads
            // it.
            _manualLoadRequestedThisSession = true;
            _ = StartSyncAsync(CycleSelection.Served);
        }, () => CanStartDownload);
        CancelCommand = new RelayCommand(CancelSync, () => IsSyncing);
        LoadCurrentCommand = new RelayCommand(p => LoadServedCycle(p as string));
        RetryStickCommand = new RelayCommand(p => RetryStick(p as string));
        ClearCacheCommand = new RelayCommand(ClearCache, () => !IsSyncing);
        DismissDropErrorCommand = new RelayCommand(() => DropError = null);
        // Neither task is awaited, so the poll and the version check run side by side.
        PollNowCommand = new RelayCommand(() => { _ = _poller.PollNowAsync(); _ = CheckVersionAsync(); });
        OpenUrlCommand = new RelayCommand(p => { if (p is string url) Shell(url); });
        EmailSupportCommand = new RelayCommand(EmailSupport);
        // The /select switch opens the log's folder with the log file highlighted.
        ShowLogInExplorerCommand = new RelayCommand(() => Process.Start("explorer.exe", $"/select,\"{AppPaths.LogFile}\""));
        CheckStickAccessCommand = new RelayCommand(p => CheckStickAccess(p as string));
        OpenWindowsSecurityCommand = new RelayCommand(() => Shell("windowsdefender://ransomwareprotection"));
        EjectStickCommand = new RelayCommand(p => EjectStick(p as string));
        ToggleRegionCommand = new RelayCommand(p => { if (p is string slug) ToggleRegion(slug); });
        ToggleProductCommand = new RelayCommand(p => { if (p is string raw) ToggleProduct(raw); });
        ChooseCycleCommand = new RelayCommand(p => ChooseCycle(p as string));
        DismissOptionalUpdateCommand = new RelayCommand(() => { _optionalUpdateDismissed = true; RaiseVersion(); });
        SetAutomationModeCommand = new RelayCommand(p =>
        {
            // A parameter that names no mode leaves the settings untouched.
            if (!Enum.TryParse<AutomationMode>(p?.ToString(), out var mode)) return;
            // A mode picked here counts as the user's own choice and cancels any pending rollover
            // change before the setter runs.
            _settings.HasUserSetMode = true;
            _settings.ModePendingRollover = false;
            AutomationMode = mode;
            TriggerAutoDownloadIfNeeded();
        });
        NavigateToAircraftCommand = new RelayCommand(() => Navigate(Screen.Aircraft));
        OpenSpaceFixSettingsCommand = new RelayCommand(p => OpenSpaceFixSettings(p as string ?? "regions"));

        // Builds the rows from the settings just loaded, so the pickers and account list hold
        // content from construction on.
        RefreshSettingsRows();
        RebuildAccountCodeRows();
    }

    // ---- Lifecycle ----------------------------------------------------

    public void OnLaunch()
    {
        // Subscribed before Start because the timer runs its first scan at once, and the first
        // complete scan always raises Changed; Changed comes on a worker thread, hence Ui.
        _usb.Changed += () => Ui(OnUsbChanged);
        _usb.Start(TimeSpan.FromSeconds(2));
        // Not awaited, so OnLaunch returns straight away while startup continues.
        _ = LaunchAsync();
    }

    private async Task LaunchAsync()
    {
        // With ConfigureAwait(false) the steps after each await may run off the UI thread, which
        // is why the state changes below go through Ui.
        await BootstrapAsync().ConfigureAwait(false);
        Ui(AfterStatusChanged);
        await FetchCacheSizeAsync().ConfigureAwait(false);
        await RefreshAccountCodesAsync().ConfigureAwait(false);
        SweepStaleStickLedgers();
        await CheckVersionAsync().ConfigureAwait(false);
        // Digests are fetched only with a session; once they arrive the rows and derived values
        // are raised again so the sizes they depend on show.
        if (_session is { } s)
        {
            await EnsureDigestsAsync(s).ConfigureAwait(false);
            Ui(() => { RefreshSettingsRows(); RaiseDerived(); });
        }
    }

    /// <summary>
    /// The poller stops first so no status lands during teardown, then the engine and USB timer
    /// stop, and the settings are saved last.
    /// </summary>
    public void Shutdown()
    {
        _poller.Stop();
        _engine.Cancel();
        _usb.Stop();
        _settings.Save();
    }

    /// <summary>
    /// A status from the poller: applied, the session fetched as startup does when a cycle went
    /// live without one, then the mode rules, tiles and automatic work.
    /// </summary>
    private async void ApplyPolledStatus(CycleStatus status)
    {
        // Stored before the await below, so anything that reads the status while the session fetch
        // runs already sees it.
        _cycleStatus = status;
        _serverUnreachable = false;
        // A session is fetched only when a cycle is served, none is held yet and a code is saved;
        // otherwise the status is applied at once.
        if (status.ServedCycleId is { } servedId && _session is null && !string.IsNullOrEmpty(_settings.ActivationCode))
        {
            IsVerifying = true;
            try
            {
                // Fetched for the served cycle with no cancellation, so a shutdown doesn't abort
                // it midway.
                var session = await _api.GetCustomerAsync(_settings.ActivationCode, servedId, CancellationToken.None);
                SaveSessionCache(session);
                _session = session;
                RaiseAccount();
            }
            catch (ServerApiException ex) { AppLogger.Shared.Warn($"Session fetch error: {ex.Message}"); }
            finally { IsVerifying = false; }
        }
        AfterStatusChanged();
    }

    /// <summary>
    /// Order matters: the mode is settled first, then rows and tiles are rebuilt, and only then do
    /// the automatic download and write decide on that settled mode; notifications come last.
    /// </summary>
    private void AfterStatusChanged()
    {
        ApplyFirstRunModeDefaultIfNeeded();
        ReconcileModeWithCycleStatus();
        RefreshSettingsRows();
        RefreshTiles();
        RaiseDerived();
        TriggerAutoDownloadIfNeeded();
        TriggerAutoWriteIfReady();
        EvaluateNotifications();
    }

    private void MarkServerUnreachable()
    {
        // Only the tiles are refreshed; the next applied status clears the flag again.
        _serverUnreachable = true;
        RefreshTiles();
    }

    // ---- Mode -----------------------------------------------------------

    public AutomationMode AutomationMode
    {
        get => _settings.Mode;
        private set
        {
            // Setting the same mode is a no-op, so no notifications fire and the tiles aren't
            // rebuilt.
            if (_settings.Mode == value) return;
            _settings.Mode = value;
            Raise();
            Raise(nameof(StickNeedsManualLoad));
            RaiseDerived();
            RefreshTiles();
        }
    }

    /// <summary>
    /// Goes through the same setter, but unlike the mode command leaves HasUserSetMode and
    /// ModePendingRollover as they are.
    /// </summary>
    private void SetModeWithoutMarkingUserChoice(AutomationMode mode) => AutomationMode = mode;

    // ---- Screens --------------------------------------------------------

    public bool IsDashboard => _screen == Screen.Dashboard;
    public bool IsSettings => _screen == Screen.Settings;
    public bool IsHelp => _screen == Screen.Help;
    public bool IsLog => _screen == Screen.Log;
    public bool IsAircraftScreen => _screen == Screen.Aircraft;

    public event Action? ScrollSettingsToRegionsRequested;
    public event Action? ScrollSettingsToProductsRequested;

    private void Navigate(Screen screen)
    {
        // All the Is… screen flags read this one field, so a single assignment switches the
        // screen.
        _screen = screen;
        RaiseNav();
    }

    // ---- Sync state -----------------------------------------------------

    private DownloadPhase _syncPhase = DownloadPhase.Idle;
    public DownloadPhase SyncPhase
    {
        get => _syncPhase;
        // Derived values are raised only when Set reports that the phase actually changed.
        set { if (Set(ref _syncPhase, value)) RaiseDerived(); }
    }

    private string? _syncError;
    public string? SyncError { get => _syncError; set => Set(ref _syncError, value); }

    private bool _isVerifying;
    public bool IsVerifying { get => _isVerifying; set => Set(ref _isVerifying, value); }

    public FleetState Fleet { get; }
    public CycleTileViewModel CurrentCycle { get; }
    public CycleTileViewModel NextCycle { get; }

    // ---- Account --------------------------------------------------------

    public ObservableCollection<AccountCodeRowViewModel> AccountCodeRows { get; } = new();

    private string _codeEntry = "";
    /// <summary>The activation code typed into Settings.</summary>
    public string CodeEntry { get => _codeEntry; set => Set(ref _codeEntry, value); }

    private string? _codeError;
    /// <summary>Why the last code was refused, in the server's words.</summary>
    public string? CodeError { get => _codeError; set => Set(ref _codeError, value); }

    /// <summary>
    /// The display name falls back to the SKU when empty, and the country follows a middle dot only
    /// when one is given.
    /// </summary>
    public string AccountLine => _session is { } s
        ? $"{(string.IsNullOrEmpty(s.SkuDisplayName) ? s.Sku : s.SkuDisplayName)}{(string.IsNullOrEmpty(s.Country) ? "" : " · " + s.Country)}"
        : "No active subscription";
    public string ActivationCodeMasked => MaskCode(_settings.ActivationCode);
    public string InUseActivationCode => _settings.ActivationCode;
    public bool HasSupportCode => SupportCodeText.Length > 0;
    public string SupportCodeText => _session?.SerialNumber ?? "";
    /// <summary>
    /// The "from" part is left out when the session has no cycle start.
    /// </summary>
    public string SubscriptionCycleText => _session is { } s ? $"Cycle {s.CycleId}" + (s.CycleStart is { } d ? $" from {d}" : "") : "";
    /// <summary>
    /// ExpiresAt is shown in local time; with no session or no expiry the text is empty.
    /// </summary>
    public string SubscriptionExpiresText => _session?.SignedURLs.ExpiresAt is { } e ? $"Download links valid until {e.ToLocalTime():d MMM yyyy HH:mm}" : "";
    public string SubscriptionSerialText => string.IsNullOrEmpty(_session?.SerialNumber) ? "" : "Serial " + _session.SerialNumber;
    /// <summary>
    /// Shown only when fleet mode is off and no activation code has been saved.
    /// </summary>
    public bool ShowNoActivationBanner => !Fleet.Enabled && string.IsNullOrEmpty(_settings.ActivationCode);

    private static string MaskCode(string code) => CodeNormalization.Mask(code);

    private async Task VerifyCodeAsync()
    {
        // Normalized before the pattern check, so the check sees the code in its normal form; a
        // null entry becomes an empty string and fails the check.
        var code = AccountCode.Normalize(CodeEntry ?? "");
        if (!CodeRegex.IsMatch(code))
        {
            CodeError = "That doesn't look like an activation code.";
            return;
        }
        CodeError = null;
        IsVerifying = true;
        try
        {
            // No cycle id is passed here, unlike the fetch for a polled status.
            var session = await _api.GetCustomerAsync(code, null);
            // The code is saved only after the server accepts it; a refused code leaves the saved
            // one unchanged.
            _settings.ActivationCode = code;
            SaveSessionCache(session);
            ApplySession(session);
            CodeEntry = "";
            AppLogger.Shared.Ok($"Activation code {MaskCode(code)} verified for cycle {session.CycleId}.");
            // Account codes refresh in the background, while the poll is awaited so a status
            // exists before the digests are fetched.
            _ = RefreshAccountCodesAsync();
            _poller.Start();
            await _poller.PollNowAsync();
            await EnsureDigestsAsync(session);
            RefreshSettingsRows(); RaiseDerived();
        }
        catch (ServerApiException ex)
        {
            // The server's message is shown as it came.
            CodeError = ex.Message;
            AppLogger.Shared.Warn($"Activation code {MaskCode(code)} refused: {ex.Message}");
        }
        finally
        {
            IsVerifying = false;
        }
    }

    private void ApplySession(CustomerSession session)
    {
        _session = session;
        RaiseAccount();
        RefreshSettingsRows();
        RefreshTiles();
        RaiseDerived();
    }

    // ---- Version --------------------------------------------------------

    private VersionState _versionState = VersionState.Current;
    public VersionState VersionState => _versionState;
    public bool ShowUpdateBanner => _versionState == VersionState.OptionalUpdate;
    public bool ShowUnsupportedBlocker => _versionState == VersionState.Unsupported;
    public bool ShowOptionalUpdateToast => _versionState == VersionState.OptionalUpdate && !_optionalUpdateDismissed;
    public string? UpdateUrl { get; private set; }

    private async Task CheckVersionAsync()
    {
        var info = await _api.GetVersionAsync().ConfigureAwait(false);
        // When the server gives no version info or the app's own version won't parse, the version
        // state stays as it was.
        if (info is null || !Version.TryParse(Telemetry.AppVersion, out var mine)) return;
        // A minimum above the app's version wins: 1.2 against minimum 1.3 is Unsupported; 1.3
        // against minimum 1.3 and latest 1.4 is OptionalUpdate. An unparseable minimum falls
        // through to the latest check.
        var state = Version.TryParse(info.Minimum, out var min) && mine < min ? VersionState.Unsupported
            : Version.TryParse(info.Latest, out var latest) && mine < latest ? VersionState.OptionalUpdate
            : VersionState.Current;
        // Assigned inside Ui because, after ConfigureAwait(false), this point may be off the UI
        // thread.
        Ui(() => { _versionState = state; UpdateUrl = info.Url; RaiseVersion(); });
    }

    // ---- Settings pickers -------------------------------------------------

    public ObservableCollection<ToggleRowViewModel> RegionRows { get; } = new();
    public ObservableCollection<ToggleRowViewModel> VisibleRegionRows { get; } = new();
    public ObservableCollection<ToggleRowViewModel> ProductRows { get; } = new();
    public string PreviousChartDataFolder { get; private set; } = "";

    /// <summary>Comma-joined slugs for the region map.</summary>
    public string SelectedRegionsText => string.Join(",", _settings.SelectedRegions);
    public string ValidRegionsText => string.Join(",", _session?.ValidRegions ?? new List<string>());
    public bool ShowSelectRegionsBanner => !Fleet.Enabled && HasSession && _settings.SelectedRegions.Count == 0;

    private void RaiseRegionBanners()
    {
        Raise(nameof(SelectedRegionsText));
        Raise(nameof(ValidRegionsText));
        Raise(nameof(ShowSelectRegionsBanner));
    }

    private void ToggleRegion(string slug)
    {
        // For example, toggling "b" in [a, b] gives [a], and toggling "c" gives [a, b, c].
        _settings.SelectedRegions = Toggled(_settings.SelectedRegions, slug);
        PickersChanged();
    }

    private void ToggleProduct(string raw)
    {
        _settings.SelectedProducts = Toggled(_settings.SelectedProducts, raw);
        PickersChanged();
    }

    /// <summary>A new list with the key added or removed, so the settings setter saves it.</summary>
    private static List<string> Toggled(List<string> current, string key) =>
        current.Contains(key) ? current.Where(k => k != key).ToList() : current.Append(key).ToList();

    /// <summary>
    /// One refresh path for region and product changes: rows, region banners, derived values and
    /// tiles.
    /// </summary>
    private void PickersChanged()
    {
        RefreshSettingsRows();
        RaiseRegionBanners();
        RaiseDerived();
        RefreshTiles();
    }

    // ---- Actions ----------------------------------------------------------

    private void ChooseCycle(string? parameter)
    {
        if (!Enum.TryParse<CycleSelection>(parameter, out var selection)) return;
        // Next pins the next cycle; any other parsed choice pins the current cycle. The run then
        // starts with the same choice.
        _settings.PinnedCycleId = selection == CycleSelection.Next ? NextCycleId : CurrentCycleId;
        _manualLoadRequestedThisSession = true;
        _ = StartSyncAsync(selection);
    }

    private void ClearCache()
    {
        // Each folder is emptied on its own: subfolders and files inside it are deleted while the
        // folder itself stays, and a failure in one folder is logged without stopping the others.
        foreach (var dir in new[] { AppPaths.Downloads, AppPaths.FleetSessionsDir, AppPaths.StickLedgersDir })
            try { foreach (var d in SafeDirs(dir)) Directory.Delete(d, true); foreach (var f in SafeFiles(dir)) File.Delete(f); }
            catch (Exception ex) { AppLogger.Shared.Warn($"Couldn't clear {dir}: {ex.Message}"); }
        ClearSessionCache();
        // The in-memory records are cleared too, so tiles stop counting cycles as cached or sticks
        // as already inspected.
        _downloadedCycles.Clear();
        _stickInspection.Clear();
        AppLogger.Shared.Info("Cleared the chart cache.");
        RefreshTiles();
        _ = FetchCacheSizeAsync();
    }

    private void EmailSupport()
    {
        // Only the last 40 lines of the log go into the mail, split on the platform's newline and
        // joined with \n.
        var log = string.Join("\n", AppLogger.Shared.SnapshotText().Split(Environment.NewLine).TakeLast(40));
        var body = $"Support code: {SupportCodeText}\nApp version: {Telemetry.AppVersion}\n\nRecent log:\n{log}";
        // Subject and body are URI-escaped so their spaces, newlines and symbols survive inside
        // the mailto link.
        Shell($"mailto:support@briririo.com?subject={Uri.EscapeDataString("DorroRen support " + SupportCodeText)}&body={Uri.EscapeDataString(body)}");
    }

    private static void Shell(string target)
    {
        // UseShellExecute lets links and mail addresses open in their registered handler; a
        // failure is only logged.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception ex) { AppLogger.Shared.Warn($"Couldn't open {target}: {ex.Message}"); }
    }
}
