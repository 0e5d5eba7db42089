/*
 * Base class for the pages, sharing the printer service, dialogs, a busy flag and a status line.
 * RunAsync runs one action at a time, sets the final status and logs failures. Connection events
 * from the service are moved onto the UI thread, where IsConnected is raised and then the
 * OnConnectionChanged hook runs.
 */
using System;
using System.Reactive;
using System.Threading.Tasks;
using Avalonia.Threading;
using WelbeFen.Models;
using WelbeFen.Service;
using ReactiveUI;

namespace WelbeFen.ViewModels;

/// <summary>Base class for the sections — shared busy and status state.</summary>
public abstract class SectionViewModel : ViewModelBase
{
    private bool _isBusy;
    private Action<object>? _navigate;
    private string _statusText = string.Empty;
    /// <summary>
    /// Counts every StatusText assignment, even one with an unchanged value, so RunAsync can tell
    /// whether the action wrote a status itself.
    /// </summary>
    private int _statusWrites;

    public string PageTitle { get; protected init; } = string.Empty;

    public string PageSubtitle { get; protected init; } = string.Empty;

    protected SectionViewModel(PrinterConnectionService printer, DialogService dialogs)
    {
        Printer = printer;
        Dialogs = dialogs;
        Printer.ConnectionStateChanged += OnConnectionStateChanged;
    }

    /// <summary>Shell-wired entry points.</summary>
    public ReactiveCommand<Unit, Unit>? ShellOpenPickerCommand { get; internal set; }

    public ReactiveCommand<Unit, Unit>? ShellRefreshCommand { get; internal set; }

    public PrinterConnectionService Printer { get; }

    protected DialogService Dialogs { get; }

    public bool IsConnected => Printer.IsConnected;

    public bool IsBusy
    {
        get => _isBusy;
        protected set => this.RaiseAndSetIfChanged(ref _isBusy, value);
    }

    public string StatusText
    {
        get => _statusText;
        protected set
        {
            // Counted before the comparison, so writing the same text still counts as a write.
            _statusWrites++;
            this.RaiseAndSetIfChanged(ref _statusText, value);
        }
    }

    protected async Task RunAsync(Func<Task> action, string successMessage = "", string failureMessage = "")
    {
        // Re-entry guard: a call made while busy returns at once, with no status change and no
        // error.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        try
        {
            int writes = _statusWrites;
            await action();
            // A status that the action set itself stands when no success message is given.
            if (_statusWrites == writes || !string.IsNullOrEmpty(successMessage))
                StatusText = string.IsNullOrEmpty(successMessage) ? "Готово" : successMessage;
        }
        catch (Exception ex)
        {
            // The failure prefix and the exception message are joined with ": " and also logged as
            // an error.
            StatusText = string.IsNullOrEmpty(failureMessage) ? ex.Message : $"{failureMessage}: {ex.Message}";
            Printer.AddLog(LogDirection.Error, StatusText);
        }
        finally
        {
            // Cleared in finally, so an exception cannot leave the page stuck busy.
            IsBusy = false;
        }
    }

    /// <summary>Wired by the shell so a section can open another page.</summary>
    internal void AttachNavigation(Action<object> navigate)
    {
        _navigate = navigate;
    }

    protected void Navigate(object page) => _navigate?.Invoke(page);

    public virtual Task RefreshAsync() => Task.CompletedTask;

    private void OnConnectionStateChanged()
    {
        void Raise()
        {
            this.RaisePropertyChanged(nameof(IsConnected));
            OnConnectionChanged();
        }

        // The service may raise the event off the UI thread, so the notices are posted to the UI
        // thread unless the code is already running there.
        if (Dispatcher.UIThread.CheckAccess())
        {
            Raise();
        }
        else
        {
            Dispatcher.UIThread.Post(Raise);
        }
    }

    /// <summary>
    /// Override to reset page state; it is called on the UI thread after IsConnected has been
    /// raised.
    /// </summary>
    protected virtual void OnConnectionChanged()
    {
    }
}
