/*
 * Lets the user type a raw printer command, sends it through the shared connection's QueryAsync
 * and clears the input afterwards. The exchange log shown here is the connection's own collection,
 * so ClearCommand empties it for every view bound to it.
 */
using WelbeFen.Models;
using WelbeFen.Service;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;

namespace WelbeFen.ViewModels;

/// <summary>
/// «Консоль»: отправка команд EZPL и журнал обмена.
/// </summary>
public class ConsoleViewModel : SectionViewModel
{
    private string _input = string.Empty;

    public ConsoleViewModel(PrinterConnectionService printer, DialogService dialogs)
        : base(printer, dialogs)
    {
        PageTitle = "Консоль";
        PageSubtitle = "Отправка команд EZPL напрямую в принтер";

        SendCommand = ReactiveCommand.CreateFromTask(SendAsync);
        ClearCommand = ReactiveCommand.Create(Printer.ClearLog);
    }

    /// <summary>Журнал обмена — общая коллекция соединения.</summary>
    public ObservableCollection<LogEntry> Entries => Printer.Log;

    public string Input
    {
        get => _input;
        set => this.RaiseAndSetIfChanged(ref _input, value);
    }

    public ReactiveCommand<Unit, Unit> SendCommand { get; }
    public ReactiveCommand<Unit, Unit> ClearCommand { get; }

    /// <summary>Текст журнала для копирования.</summary>
    public string EntriesAsText()
        => string.Join(Environment.NewLine, Entries.Select(e => $"{e.TimeText} {e.Prefix} {e.Text}"));

    /// <summary>Отправляет введённую команду и ждёт ответа принтера.</summary>
    private async Task SendAsync()
    {
        // Null or whitespace-only input trims to empty and is ignored, leaving the input box
        // untouched.
        string command = Input?.Trim();
        if (string.IsNullOrEmpty(command))
        {
            return;
        }

        await RunAsync(async () =>
        {
            // Unlike the diagnostic queries, this call passes false as the last argument. An empty
            // reply still counts as a sent command rather than an error.
            string response = await Printer.QueryAsync(command, false, 3, 12000, false);
            StatusText = string.IsNullOrWhiteSpace(response)
                ? "Команда отправлена"
                : "Ответ получен";
        }, "", "Ошибка отправки команды");

        // The input is cleared only after the awaited RunAsync returns.
        Input = string.Empty;
    }
}
