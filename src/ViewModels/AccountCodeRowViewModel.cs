namespace DorroRen.ViewModels;

/// <summary>One row in "other activation codes on this account".</summary>
public sealed class AccountCodeRowViewModel
{
    public required string Code { get; init; }
    public string Subtitle { get; init; } = "";
    public bool IsActive { get; init; }
    public bool IsManual { get; init; }
    public Action<string>? Remove { get; init; }
}
