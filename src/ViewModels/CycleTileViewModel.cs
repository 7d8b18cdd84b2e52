/*
 * Holds the bindable state of one cycle's tile: status, action button, badge, cache-check progress
 * and download progress. Every setter goes through Set, which raises a change only when the value
 * really differs. State, BadgeText, DownloadFraction and LowSpaceWarning also raise the read-only
 * property computed from them, so bound labels and visibility flags refresh with their source.
 */
using System.Windows;
using DorroRen.Models;

namespace DorroRen.ViewModels;

public sealed class CycleTileViewModel : ObservableObject
{
    /// <summary>
    /// Fixed at creation; it decides which selection the tile's action sends.
    /// </summary>
    public bool IsCurrent { get; init; }
    private string _title = "";
    public string Title { get => _title; set => Set(ref _title, value); }
    /// <summary>
    /// These defaults are what a tile shows before any cycle data is applied.
    /// </summary>
    private string _cycleIdText = "—";
    public string CycleIdText { get => _cycleIdText; set => Set(ref _cycleIdText, value); }
    private string _dateRange = "Dates unavailable";
    public string DateRange { get => _dateRange; set => Set(ref _dateRange, value); }

    /// <summary>
    /// The default state maps to "Not Currently Available" through the switch's fallback arm.
    /// </summary>
    private CycleTileState _state = CycleTileState.NotAvailable;
    /// <summary>
    /// StatusLabel has no setter, so the State setter raises it explicitly whenever State changes.
    /// </summary>
    public CycleTileState State { get => _state; set { if (Set(ref _state, value)) Raise(nameof(StatusLabel)); } }

    /// <summary>Operational phase, in the operator's own words (Downloading,
    /// Preparing, Available on Server, Download to Computer Complete, Can't
    /// Reach BririRio, Not Currently Available).</summary>
    public string StatusLabel => State switch
    {
        CycleTileState.Available => "Available on Server",
        CycleTileState.DownloadedToComputer => "Download to Computer Complete",
        CycleTileState.Preparing => "Preparing",
        CycleTileState.Downloading => "Downloading",
        CycleTileState.CheckingStatus => "Checking Download Status",
        CycleTileState.ServerUnreachable => "Can't Reach BririRio. Check Your Connection",
        _ => "Not Currently Available"
    };

    private bool _showAction;
    public bool ShowAction { get => _showAction; set => Set(ref _showAction, value); }
    private bool _actionEnabled;
    public bool ActionEnabled { get => _actionEnabled; set => Set(ref _actionEnabled, value); }
    private string _actionText = "Start Download";
    public string ActionText { get => _actionText; set => Set(ref _actionText, value); }

    /// <summary>Plain, upper-cased badge text.</summary>
    private string? _badgeText;
    /// <summary>
    /// ShowBadge is computed from BadgeText, so it is raised alongside it; null and empty both hide
    /// the badge.
    /// </summary>
    public string? BadgeText { get => _badgeText; set { if (Set(ref _badgeText, value)) Raise(nameof(ShowBadge)); } }
    public bool ShowBadge => !string.IsNullOrEmpty(BadgeText);
    private bool _badgePulsing;
    public bool BadgePulsing { get => _badgePulsing; set => Set(ref _badgePulsing, value); }
    /// <summary>
    /// Only Current or Next can come from a tile; Served is never produced here.
    /// </summary>
    public string SelectionParameter => IsCurrent ? CycleSelection.Current.ToString() : CycleSelection.Next.ToString();

    /// <summary>Why this cycle can't be downloaded right now (e.g. not enough
    /// disk space), or empty.</summary>
    private string? _blockedReason;
    public string? BlockedReason { get => _blockedReason; set => Set(ref _blockedReason, value); }

    private bool _showDownload;
    public bool ShowDownload { get => _showDownload; set => Set(ref _showDownload, value); }

    private bool _isVerifyingCache;
    /// <summary>The user's own "Check chart status" is inspecting cached files.</summary>
    public bool IsVerifyingCache { get => _isVerifyingCache; set => Set(ref _isVerifyingCache, value); }
    private double _verifyCacheFraction;
    public double VerifyCacheFraction { get => _verifyCacheFraction; set => Set(ref _verifyCacheFraction, value); }
    private string _verifyCacheCountText = "";
    public string VerifyCacheCountText { get => _verifyCacheCountText; set => Set(ref _verifyCacheCountText, value); }
    private bool _verifyCacheFeedsSticks;
    public bool VerifyCacheFeedsSticks { get => _verifyCacheFeedsSticks; set => Set(ref _verifyCacheFeedsSticks, value); }

    private string _currentFileName = "";
    public string CurrentFileName { get => _currentFileName; set => Set(ref _currentFileName, value); }

    private double _downloadFraction;
    /// <summary>
    /// PercentText depends on DownloadFraction and is re-raised with it.
    /// </summary>
    public double DownloadFraction { get => _downloadFraction; set { if (Set(ref _downloadFraction, value)) Raise(nameof(PercentText)); } }
    /// <summary>
    /// Example: 0.456 becomes 45.6 and shows as 46%. Math.Round rounds halves to even, so 0.125
    /// becomes 12.5 and shows as 12%.
    /// </summary>
    public string PercentText => $"{(int)Math.Round(DownloadFraction * 100)}%";

    private string _speedText = "—";
    public string SpeedText { get => _speedText; set => Set(ref _speedText, value); }
    private string _timeRemainingText = "—";
    public string TimeRemainingText { get => _timeRemainingText; set => Set(ref _timeRemainingText, value); }

    /// <summary>Operational phase the cycle is in, in the operator's own
    /// words.</summary>
    private string _phaseText = "";
    public string PhaseText { get => _phaseText; set => Set(ref _phaseText, value); }

    private string _lowSpaceWarning = "";
    /// <summary>
    /// An empty string means no warning, and HasLowSpaceWarning follows it.
    /// </summary>
    public string LowSpaceWarning { get => _lowSpaceWarning; set { if (Set(ref _lowSpaceWarning, value)) Raise(nameof(HasLowSpaceWarning)); } }
    public bool HasLowSpaceWarning => !string.IsNullOrEmpty(LowSpaceWarning);
}
