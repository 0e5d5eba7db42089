/*
 * One choice in a selectable list. Command calls the select callback with this item's Value,
 * captured at construction. IsSelected raises a change notification only when the flag actually
 * changes.
 */
using ReactiveUI;

namespace WelbeFen.Models;

public class OptionItem : ReactiveObject
{
    private bool _isSelected;

    public OptionItem(string label, object value, Action<object> select)
    {
        Label = label;
        Value = value;
        Command = ReactiveCommand.Create(() => select(value));
    }

    public string Label { get; }
    public object Value { get; }
    public System.Windows.Input.ICommand Command { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => this.RaiseAndSetIfChanged(ref _isSelected, value);
    }
}
