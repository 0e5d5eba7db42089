/*
 * Describes one action that is set once at creation: an optional command, a title, a hint, and
 * danger and active flags.
 */
using System.Windows.Input;

namespace WelbeFen.Models;

public class ActionItem
{
    public ICommand? Command { get; init; }
    public string  Title { get; init; } = string.Empty;
    public string  Hint  { get; init; } = string.Empty;
    public bool    IsDangerous { get; init; }
    public bool    IsActive    { get; init; }
}
