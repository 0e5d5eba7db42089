/*
 * Titled list of action items; both properties default to empty values rather than null.
 */
namespace WelbeFen.Models;

public class ActionGroup
{
    public string Title { get; init; } = string.Empty;
    public IReadOnlyList<ActionItem> Items { get; init; } = Array.Empty<ActionItem>();
}
