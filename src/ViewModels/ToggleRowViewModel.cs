/*
 * Holds one selectable row whose selection changes report the row's Key through the Toggle
 * callback. SetSelectedSilent lets code update the selection without running that callback.
 */
namespace DorroRen.ViewModels;

/// <summary>Selectable list row. macOS: ToggleRowViewModel.</summary>
public sealed class ToggleRowViewModel : ObservableObject
{
    public required string Key { get; init; }
    public string Title { get => _title; set => Set(ref _title, value); }
    public string SizeText { get => _sizeText; set => Set(ref _sizeText, value); }
    public bool IsSelected
    {
        get => _isSelected;
        // Toggle runs only when Set reports a change, and not at all when no callback was
        // supplied.
        set { if (Set(ref _isSelected, value)) Toggle?.Invoke(Key); }
    }
    /// <summary>Sets the selection and raises PropertyChanged without invoking Toggle.</summary>
    public void SetSelectedSilent(bool v)
    {
        if (_isSelected == v)
            return;
        _isSelected = v;
        Raise(nameof(IsSelected));
    }
    public Action<string>? Toggle { get; init; }

    private string _title = "", _sizeText = "";
    private bool _isSelected;
}
