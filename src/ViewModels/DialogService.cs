/*
 * Holds one pending yes/no confirmation for the shell. ConfirmAsync fills the title, message and
 * button text, opens the card and returns a task. Accept or Reject then closes the card and
 * completes that task with true or false.
 */
using ReactiveUI;
using System.Threading.Tasks;

namespace WelbeFen.ViewModels;

/// <summary>
/// Простое диалоговое подтверждение: оболочка показывает карточку, а код ждёт ответа.
/// </summary>
public class DialogService : ViewModelBase
{
    private TaskCompletionSource<bool> _pending;
    private bool _isOpen;
    private string _title = string.Empty;
    private string _message = string.Empty;
    private string _confirmText = "Подтвердить";

    public bool IsOpen
    {
        get => _isOpen;
        private set => this.RaiseAndSetIfChanged(ref _isOpen, value);
    }

    public string Title
    {
        get => _title;
        private set => this.RaiseAndSetIfChanged(ref _title, value);
    }

    public string Message
    {
        get => _message;
        private set => this.RaiseAndSetIfChanged(ref _message, value);
    }

    public string ConfirmText
    {
        get => _confirmText;
        private set => this.RaiseAndSetIfChanged(ref _confirmText, value);
    }

    /// <summary>Показывает диалог и возвращает выбор пользователя.</summary>
    public Task<bool> ConfirmAsync(string title, string message, string confirmText = "Подтвердить")
    {
        Title = title;
        Message = message;
        ConfirmText = confirmText;
        // A fresh completion source is created for each call, and the caller awaits its task until
        // Accept or Reject runs.
        _pending = new TaskCompletionSource<bool>();
        IsOpen = true;
        return _pending.Task;
    }

    public void Accept()
    {
        IsOpen = false;
        _pending?.TrySetResult(true);
        // Clearing the source turns a second Accept or Reject into a no-op through the null check.
        _pending = null;
    }

    public void Reject()
    {
        IsOpen = false;
        _pending?.TrySetResult(false);
        _pending = null;
    }
}
