/*
 * Holds the bindable state of one card tile: its identity, inspection result, storage segments,
 * write and verify progress, card tag details, auto-load and queued-load state, and eject status.
 * Each notifying property stores into its backing field through Set and raises change
 * notification. A few setters also raise properties computed from other state, so views bound to
 * UpToDate, HasCardTag, HasValidationMessage, HasEjectError or the percent texts refresh when
 * their source changes. Callers drive the tile only by assigning properties, since the class does
 * no work of its own.
 */
using System.Collections.Generic;

namespace DorroRen.ViewModels;

public sealed class StickTileViewModel : ObservableObject
{
    /// <summary>
    /// Backing fields for the notifying bool, numeric and enum properties. The string and list
    /// fields, and any field with a non-default starting value, are declared at the end of the
    /// class.
    /// </summary>
    private StickInspection _inspection;
    private bool _existingBytesScanned;
    private long _otherUsed;
    private long _freeAfterLoad;
    private bool _isPreparing;
    private bool _isPurging;
    private bool _isPurgeQueued;
    private bool _cardTagOpen;
    private CardTagSeverity _cardTagSeverity;
    private bool _isWriting;
    private bool _isVerifyingPresence;
    private double _writeFraction;
    private bool _isVerifying;
    private double _verifyFraction;
    private bool _syncComplete;
    private bool _failed;
    private bool _showFormatHelp;
    private bool _showSpaceFixButton;
    private bool _showAutoLoadPanel;
    private bool _showAutoArmedRow;
    private bool _showDragHandle;
    private bool _autoLoadTextEmphasizeLoad;
    private bool _hasQueuedLoad;
    private bool _queuedLoadIsWarning;
    private bool _retryQueued;
    private bool _loadCurrentEnabled;
    private bool _showManualLoadButton;
    private bool _inspectingFiles;
    private double _presenceFraction;
    private double _inspectingFraction;
    private bool _needsPermission;
    private bool _canEject;
    private bool _isEjecting;

    /// <summary>
    /// StickId is required and init-only, so it stays fixed for the tile's life. Stick is also
    /// required but can be replaced later. Neither property raises change notification.
    /// </summary>
    public required string StickId { get; init; }
    public required DorroRen.Models.USBStick Stick { get; set; }

    public string DisplayName { get => _displayName; set => Set(ref _displayName, value); }
    public string CapacityText { get => _capacityText; set => Set(ref _capacityText, value); }
    public string ReadinessWord { get => _readinessWord; set => Set(ref _readinessWord, value); }

    /// <summary>
    /// Inspection and ExistingBytesScanned call RaiseFlags only when Set reports a change, so
    /// assigning the same value again raises nothing for UpToDate.
    /// </summary>
    public StickInspection Inspection { get => _inspection; set { if (Set(ref _inspection, value)) RaiseFlags(); } }
    public bool ExistingBytesScanned { get => _existingBytesScanned; set { if (Set(ref _existingBytesScanned, value)) RaiseFlags(); } }
    /// <summary>
    /// TotalCapacity is a plain auto-property with no notification, so a bound view does not
    /// refresh if it changes after binding.
    /// </summary>
    public long TotalCapacity { get; set; }
    public long OtherUsed { get => _otherUsed; set => Set(ref _otherUsed, value); }
    /// <summary>
    /// The segment lists are plain List&lt;T&gt;, so adding or removing items in place raises
    /// nothing. Only assigning a new list through the setter notifies the view.
    /// </summary>
    public List<StorageSegment> CurrentSegments { get => _currentSegments; set => Set(ref _currentSegments, value); }
    public List<StorageSegment> IncomingSegments { get => _incomingSegments; set => Set(ref _incomingSegments, value); }
    public string ProjectedCycleId { get => _projectedCycleId; set => Set(ref _projectedCycleId, value); }
    public long FreeAfterLoad { get => _freeAfterLoad; set => Set(ref _freeAfterLoad, value); }
    /// <summary>
    /// UpToDate is computed on each read, not stored. Views learn of changes only through the Raise
    /// call in RaiseFlags.
    /// </summary>
    public bool UpToDate => Inspection == StickInspection.UpToDate;

    public bool IsPreparing { get => _isPreparing; set => Set(ref _isPreparing, value); }
    public bool IsPurging { get => _isPurging; set => Set(ref _isPurging, value); }
    public string PurgeText { get => _purgeText; set => Set(ref _purgeText, value); }
    public bool IsPurgeQueued { get => _isPurgeQueued; set => Set(ref _isPurgeQueued, value); }
    public string CardTag
    {
        get => _cardTag;
        // Setting CardTag also raises HasCardTag, which is true for any non-empty value, including
        // one made only of whitespace.
        set { if (Set(ref _cardTag, value)) Raise(nameof(HasCardTag)); }
    }
    public bool HasCardTag => !string.IsNullOrEmpty(CardTag);
    public string CardTagDetail { get => _cardTagDetail; set => Set(ref _cardTagDetail, value); }
    public string CardTagConnection { get => _cardTagConnection; set => Set(ref _cardTagConnection, value); }
    public string CardTagMeasured { get => _cardTagMeasured; set => Set(ref _cardTagMeasured, value); }
    public string CardTagAdviceHeading { get => _cardTagAdviceHeading; set => Set(ref _cardTagAdviceHeading, value); }
    public string CardTagAdvice { get => _cardTagAdvice; set => Set(ref _cardTagAdvice, value); }
    public bool CardTagOpen { get => _cardTagOpen; set => Set(ref _cardTagOpen, value); }
    public CardTagSeverity CardTagSeverity { get => _cardTagSeverity; set => Set(ref _cardTagSeverity, value); }
    public bool IsWriting { get => _isWriting; set => Set(ref _isWriting, value); }
    public bool IsVerifyingPresence { get => _isVerifyingPresence; set => Set(ref _isVerifyingPresence, value); }
    /// <summary>
    /// WriteFraction is treated as a fraction that WritePercentText multiplies by 100 and rounds
    /// with Math.Round's default midpoint-to-even rule. For example, 0.456 gives 45.6, which
    /// becomes "46%", and 0.125 gives 12.5, which becomes "12%". Values are not clamped, so 1.2
    /// shows "120%".
    /// </summary>
    public double WriteFraction { get => _writeFraction; set { if (Set(ref _writeFraction, value)) { Raise(nameof(WritePercentText)); } } }
    public string WritePercentText => $"{(int)System.Math.Round(WriteFraction * 100)}%";
    public string CurrentLoadingFile { get => _currentLoadingFile; set => Set(ref _currentLoadingFile, value); }
    public string WriteSpeedText { get => _writeSpeedText; set => Set(ref _writeSpeedText, value); }
    public string WriteEtaText { get => _writeEtaText; set => Set(ref _writeEtaText, value); }
    public bool IsVerifying { get => _isVerifying; set => Set(ref _isVerifying, value); }
    /// <summary>
    /// VerifyPercentText uses the same rounding as the write percent, and it is raised only when
    /// VerifyFraction actually changes.
    /// </summary>
    public double VerifyFraction { get => _verifyFraction; set { if (Set(ref _verifyFraction, value)) { Raise(nameof(VerifyPercentText)); } } }
    public string VerifyPercentText => $"{(int)System.Math.Round(VerifyFraction * 100)}%";
    public string VerifyCounter { get => _verifyCounter; set => Set(ref _verifyCounter, value); }
    public string VerifyCurrentFile { get => _verifyCurrentFile; set => Set(ref _verifyCurrentFile, value); }
    /// <summary>
    /// SyncComplete and Failed also call RaiseFlags, so UpToDate is re-announced whenever either
    /// outcome flips, even though its value depends only on Inspection.
    /// </summary>
    public bool SyncComplete { get => _syncComplete; set { if (Set(ref _syncComplete, value)) RaiseFlags(); } }
    public string CompletionSummary { get => _completionSummary; set => Set(ref _completionSummary, value); }
    public bool Failed { get => _failed; set { if (Set(ref _failed, value)) RaiseFlags(); } }
    public string FailureTitle { get => _failureTitle; set => Set(ref _failureTitle, value); }
    public string FailureAdvice { get => _failureAdvice; set => Set(ref _failureAdvice, value); }
    /// <summary>
    /// Load-time folder-name check message. Setting it also raises <see cref="HasValidationMessage"/>.
    /// </summary>
    public string ValidationMessage { get => _validationMessage; set { if (Set(ref _validationMessage, value)) Raise(nameof(HasValidationMessage)); } }
    /// <summary>
    /// Computed from ValidationMessage on each read; any non-empty text counts as a message.
    /// </summary>
    public bool HasValidationMessage => !string.IsNullOrEmpty(ValidationMessage);
    public bool ShowFormatHelp { get => _showFormatHelp; set => Set(ref _showFormatHelp, value); }
    public bool ShowSpaceFixButton { get => _showSpaceFixButton; set => Set(ref _showSpaceFixButton, value); }
    public string SpaceFixButtonText { get => _spaceFixButtonText; set => Set(ref _spaceFixButtonText, value); }
    public string SpaceFixTarget { get => _spaceFixTarget; set => Set(ref _spaceFixTarget, value); }
    public bool ShowAutoLoadPanel { get => _showAutoLoadPanel; set => Set(ref _showAutoLoadPanel, value); }
    public bool ShowAutoArmedRow { get => _showAutoArmedRow; set => Set(ref _showAutoArmedRow, value); }
    /// <summary>
    /// Attention pulse for the auto-load text. Default true.
    /// </summary>
    public bool PulseAutoLoadText { get => _pulseAutoLoadText; set => Set(ref _pulseAutoLoadText, value); }
    public bool ShowDragHandle { get => _showDragHandle; set => Set(ref _showDragHandle, value); }
    public string AutoLoadText { get => _autoLoadText; set => Set(ref _autoLoadText, value); }
    /// <summary>
    /// While armed, the word "Load" in AutoLoadText is emphasized.
    /// </summary>
    public bool AutoLoadTextEmphasizeLoad { get => _autoLoadTextEmphasizeLoad; set => Set(ref _autoLoadTextEmphasizeLoad, value); }
    /// <summary>
    /// Unlike HasCardTag, HasQueuedLoad is a stored flag that is not derived from QueuedLoadText,
    /// so the flag and the text must be set separately to stay consistent.
    /// </summary>
    public bool HasQueuedLoad { get => _hasQueuedLoad; set => Set(ref _hasQueuedLoad, value); }
    public string QueuedLoadText { get => _queuedLoadText; set => Set(ref _queuedLoadText, value); }
    /// <summary>
    /// True for user-error waiting states so the tile can draw the queued-load text as a warning.
    /// </summary>
    public bool QueuedLoadIsWarning { get => _queuedLoadIsWarning; set => Set(ref _queuedLoadIsWarning, value); }
    /// <summary>
    /// True when a failure wait is queued for an automatic retry.
    /// </summary>
    public bool RetryQueued { get => _retryQueued; set => Set(ref _retryQueued, value); }
    /// <summary>Current-cycle load affordance on the tile.</summary>
    public bool LoadCurrentEnabled { get => _loadCurrentEnabled; set => Set(ref _loadCurrentEnabled, value); }
    /// <summary>Manual load button visibility. Default false.</summary>
    public bool ShowManualLoadButton { get => _showManualLoadButton; set => Set(ref _showManualLoadButton, value); }
    /// <summary>True while a cycle is projected to load onto this card. Default true.</summary>
    public bool ProjectsLoad { get => _projectsLoad; set => Set(ref _projectsLoad, value); }
    /// <summary>
    /// Starts as "Load Current Cycle" instead of empty, so the button has a caption before anything
    /// assigns one.
    /// </summary>
    public string LoadCycleButtonText { get => _loadCycleButtonText; set => Set(ref _loadCycleButtonText, value); }
    public string UpToDateText { get => _upToDateText; set => Set(ref _upToDateText, value); }

    // Inspect stages: presence verification and file inspection.
    public bool InspectingFiles { get => _inspectingFiles; set => Set(ref _inspectingFiles, value); }
    /// <summary>
    /// Presence and inspection progress each pair a fraction with a separate count text. The count
    /// texts are not derived from the fractions, so both must be set.
    /// </summary>
    public double PresenceFraction { get => _presenceFraction; set => Set(ref _presenceFraction, value); }
    public string PresenceCountText { get => _presenceCountText; set => Set(ref _presenceCountText, value); }
    public double InspectingFraction { get => _inspectingFraction; set => Set(ref _inspectingFraction, value); }
    public string InspectingCountText { get => _inspectingCountText; set => Set(ref _inspectingCountText, value); }
    public string InspectingCurrentFile { get => _inspectingCurrentFile; set => Set(ref _inspectingCurrentFile, value); }
    public bool NeedsPermission { get => _needsPermission; set => Set(ref _needsPermission, value); }
    /// <summary>
    /// ShowStorageBar starts true, so the storage bar is visible until something hides it.
    /// </summary>
    public bool ShowStorageBar { get => _showStorageBar; set => Set(ref _showStorageBar, value); }

    public bool CanEject { get => _canEject; set => Set(ref _canEject, value); }
    public bool IsEjecting { get => _isEjecting; set => Set(ref _isEjecting, value); }
    /// <summary>Sticky raw eject error. Setting it also raises <see cref="HasEjectError"/>.</summary>
    public string EjectError { get => _ejectError; set { if (Set(ref _ejectError, value)) Raise(nameof(HasEjectError)); } }
    /// <summary>
    /// Any non-empty EjectError counts as an error. The text stays in place until something assigns
    /// an empty string.
    /// </summary>
    public bool HasEjectError => !string.IsNullOrEmpty(EjectError);

    /// <summary>Raises the derived state flags.</summary>
    private void RaiseFlags()
    {
        // Any new derived flag that depends on Inspection, ExistingBytesScanned, SyncComplete or
        // Failed must be raised here, or bindings to it will go stale.
        Raise(nameof(UpToDate));
    }

    /// <summary>
    /// String and list fields start non-null, with empty strings and empty lists, so bindings and
    /// the Has* checks never see null at construction.
    /// </summary>
    private string _displayName = "", _capacityText = "", _readinessWord = "";
    private List<StorageSegment> _currentSegments = new(), _incomingSegments = new();
    private string _projectedCycleId = "";
    private string _purgeText = "", _cardTag = "";
    private string _cardTagDetail = "";
    private string _cardTagConnection = "";
    private string _cardTagMeasured = "";
    private string _cardTagAdviceHeading = "";
    private string _cardTagAdvice = "";
    private string _currentLoadingFile = "", _writeSpeedText = "", _writeEtaText = "";
    private string _verifyCounter = "", _verifyCurrentFile = "";
    private string _completionSummary = "";
    private string _failureTitle = "", _failureAdvice = "", _validationMessage = "";
    /// <summary>
    /// _spaceFixTarget starts as "regions" rather than empty, and _pulseAutoLoadText, _projectsLoad
    /// and _showStorageBar below start true. These match the defaults the property comments
    /// describe.
    /// </summary>
    private string _spaceFixButtonText = "", _spaceFixTarget = "regions";
    private bool _pulseAutoLoadText = true;
    private string _autoLoadText = "", _queuedLoadText = "";
    private bool _projectsLoad = true;
    private string _loadCycleButtonText = "Load Current Cycle", _upToDateText = "";
    private string _presenceCountText = "", _inspectingCountText = "", _inspectingCurrentFile = "";
    private bool _showStorageBar = true;
    private string _ejectError = "";
}
