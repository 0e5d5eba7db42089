/*
 * Navigation entry with a title, icon key and page. Only IsSelected changes after creation, and it
 * notifies only when the value actually differs.
 */
using ReactiveUI;

namespace WelbeFen.Models;

public class NavItem : ReactiveObject
{
    public string  Title   { get; init; } = string.Empty;
    public string  IconKey { get; init; } = string.Empty;
    public object? Page    { get; init; }

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set => this.RaiseAndSetIfChanged(ref _isSelected, value);
    }
}
