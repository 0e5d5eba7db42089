using System;
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Input.Platform;
using WelbeFen.Models;
using WelbeFen.ViewModels;

namespace WelbeFen.Views;

public partial class ConsoleView : UserControl
{
    public ConsoleView() => InitializeComponent();

    /// <summary>
    /// Copies every log entry as one text block, and does nothing when the data context isn't a
    /// ConsoleViewModel.
    /// </summary>
    private async void OnCopyAllClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ConsoleViewModel vm)
            await CopyAsync(vm.EntriesAsText());
    }

    private async void OnCopyLineClick(object? sender, RoutedEventArgs e)
    {
        // Acts only for a menu item bound to a LogEntry; any other sender is ignored.
        if (sender is not MenuItem { DataContext: LogEntry entry })
            return;

        // When the context menu was opened over a SelectableTextBlock, its current selection is
        // used instead of the whole line.
        var selected = ((sender as MenuItem)?.Parent as ContextMenu)
            ?.PlacementTarget is SelectableTextBlock stb
            ? stb.SelectedText
            : null;

        // An empty or null selection falls back to the entry's full text.
        await CopyAsync(string.IsNullOrEmpty(selected) ? entry.Text : selected);
    }

    private async System.Threading.Tasks.Task CopyAsync(string text)
    {
        // With no top-level clipboard there is nowhere to copy, so it returns quietly.
        if (TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard)
            return;

        if (string.IsNullOrEmpty(text))
            return;

        // Any exception is swallowed, so a failed copy leaves the clipboard unchanged and the
        // calling click handlers still finish normally.
        try { await clipboard.SetTextAsync(text); } catch { /* буфер занят */ }
    }
}
