/*
 * Runs one-shot printer checks and keeps their last results for display: head element resistances
 * with dead and weak counts, label, length and cut counters, a timed configuration query and the
 * status code. It also offers buzzer, cut and head test pattern actions. Each check passes its
 * steps to the inherited RunAsync and writes results through private setters, which also announce
 * dependent properties such as HasDots or MileageText. ApplyStatus and ApplyMileage let other code
 * push results in without a query, and OnConnectionChanged resets the display when the link
 * changes.
 */
using WelbeFen.Models;
using WelbeFen.Service;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace WelbeFen.ViewModels;

/// <summary>
/// «Диагностика»: сопротивления элементов головки ^XGET,TPHRESISTANCE, тестовый узор ~T,
/// опрос состояния ~S,CHECK, проверка связи ^XGET,CONFIG, бузер ^XSET,BUZZER и отрез ^XSETCUT,DOCUTTING.
/// </summary>
public class DiagnosticsViewModel : SectionViewModel
{
    /// <summary>
    /// Counts of head elements flagged IsDead and IsWeak by the last dot test.
    /// </summary>
    private int _deadDots;
    private int _weakDots;

    public DiagnosticsViewModel(PrinterConnectionService printer, DialogService dialogs)
        : base(printer, dialogs)
    {
        PageTitle = "Диагностика";
        PageSubtitle = "Проверка печатающей головки, механики и связи с принтером";

        RunDotTestCommand = ReactiveCommand.CreateFromTask(RunDotTestAsync);
        RunMileageCommand = ReactiveCommand.CreateFromTask(RunMileageAsync);
        RunCommunicationCommand = ReactiveCommand.CreateFromTask(RunCommunicationAsync);
        RunStatusCommand = ReactiveCommand.CreateFromTask(RunStatusAsync);
        RunBuzzerCommand = ReactiveCommand.CreateFromTask(RunBuzzerAsync);
        RunCutterCommand = ReactiveCommand.CreateFromTask(RunCutterAsync);
        PrintHeadTestCommand = ReactiveCommand.CreateFromTask(() => RunAsync(
            () => Printer.SendAsync(PrinterCommands.PrintHeadTest), "Тестовый узор печатающей головки отправлен на печать", ""));
    }

    /// <summary>
    /// Replaced as a whole by each dot test instead of being edited in place, which is why the Dots
    /// setter raises HasDots itself.
    /// </summary>
    private ObservableCollection<DotTestResult> _dots = new();
    private string _dotSummary = string.Empty;
    private string _statusCode = string.Empty;
    private bool _statusIsOk;

    /// <summary>Элементы печатающей головки с сопротивлением от ^XGET,TPHRESISTANCE.</summary>
    public ObservableCollection<DotTestResult> Dots
    {
        get => _dots;
        private set
        {
            this.RaiseAndSetIfChanged(ref _dots, value);
            // HasDots зависит от новой коллекции — уведомляем явно.
            this.RaisePropertyChanged(nameof(HasDots));
        }
    }

    public int DeadDots
    {
        get => _deadDots;
        private set => this.RaiseAndSetIfChanged(ref _deadDots, value);
    }

    public int WeakDots
    {
        get => _weakDots;
        private set => this.RaiseAndSetIfChanged(ref _weakDots, value);
    }

    public bool HasDots => Dots.Count > 0;

    /// <summary>Сводка по результату теста головки.</summary>
    public string DotSummary
    {
        get => _dotSummary;
        private set => this.RaiseAndSetIfChanged(ref _dotSummary, value);
    }

    /// <summary>Кодовый статус ~S,CHECK.</summary>
    public string StatusCode
    {
        get => _statusCode;
        private set => this.RaiseAndSetIfChanged(ref _statusCode, value);
    }

    /// <summary>Состояние принтера в порядке.</summary>
    public bool StatusIsOk
    {
        get => _statusIsOk;
        private set => this.RaiseAndSetIfChanged(ref _statusIsOk, value);
    }

    /// <summary>Счётчики маркировок, метража и отрезов.</summary>
    public PrinterMileage Mileage
    {
        get => _mileage;
        private set
        {
            this.RaiseAndSetIfChanged(ref _mileage, value);
            // Every text property below reads Mileage, so assigning a new object must announce
            // each of them; adding a derived property means adding its notification here.
            this.RaisePropertyChanged(nameof(HasMileage));
            this.RaisePropertyChanged(nameof(LabelCountText));
            this.RaisePropertyChanged(nameof(MileageText));
            this.RaisePropertyChanged(nameof(CutCountText));
        }
    }

    /// <summary>
    /// Starts as a new PrinterMileage instead of null, so the derived properties can read it before
    /// any query runs.
    /// </summary>
    private PrinterMileage _mileage = new();

    public bool HasMileage => !Mileage.IsEmpty;
    /// <summary>
    /// N0 formats with the current culture, group separators and no decimals, e.g. 12345 shows as
    /// 12,345 in an English culture; zero or negative values show a dash.
    /// </summary>
    public string LabelCountText => Mileage.LabelCount > 0 ? Mileage.LabelCount.ToString("N0") : "—";
    public string MileageText => Mileage.PrintLengthMeters > 0 ? Mileage.PrintLengthMeters.ToString("N0") : "—";
    public string CutCountText => Mileage.CutterCounter > 0 ? Mileage.CutterCounter.ToString("N0") : "—";

    /// <summary>Результат проверки связи: задержка ответа.</summary>
    public string Communication
    {
        get => _communication;
        private set
        {
            this.RaiseAndSetIfChanged(ref _communication, value);
            this.RaisePropertyChanged(nameof(HasCommunication));
        }
    }

    private string _communication = string.Empty;

    /// <summary>
    /// Empty text means no connection test has run since the last reset.
    /// </summary>
    public bool HasCommunication => Communication.Length > 0;

    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> RunDotTestCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> RunMileageCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> RunCommunicationCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> RunStatusCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> RunBuzzerCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> RunCutterCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> PrintHeadTestCommand { get; }

    /// <summary>Запрос подтверждения перед запуском теста (реализует окно).</summary>
    public Func<Task> RequestDotTest { get; set; }

    /// <summary>
    /// Читает с принтера сопротивления элементов головки через ^XGET,TPHRESISTANCE
    /// и считает нерабочие и ослабленные элементы.
    /// </summary>
    private async Task RunDotTestAsync()
    {
        await RunAsync(async () =>
        {
            // Passes 10 and 90000 where the other queries in this class pass 3 and 12000.
            string response = await Printer.QueryAsync(PrinterCommands.GetDotResistance, false, 10, 90000, true);
            List<DotTestResult> results = ConfigParserService.ParseDotResistance(response);

            // A new collection is assigned rather than cleared and refilled, so the view rebinds
            // once per test.
            Dots = new ObservableCollection<DotTestResult>(results);
            DeadDots = results.Count(d => d.IsDead);
            WeakDots = results.Count(d => d.IsWeak);
            // An empty parse gives zero counts and a message instead of a summary. For 302
            // elements, Plural picks the few form, since 302 % 100 is 2 and 302 % 10 is 2.
            DotSummary = results.Count == 0
                ? "Принтер не вернул сопротивления элементов"
                : $"Проверено {results.Count} {Plural(results.Count, "элемент", "элемента", "элементов")}: " +
                  $"не печатают {DeadDots}, ослаблены {WeakDots}";
        }, "", "Ошибка теста печатающей головки");
    }

    /// <summary>Правильное русское окончание: «1 элемент, 2 элемента, 5 элементов».</summary>
    private static string Plural(int count, string one, string few, string many)
    {
        // The teens 11 to 14 take the many form whatever their last digit, so 12, 112 and 114 all
        // use many. Otherwise the last digit decides: 21 gives one, 23 gives few, and 0 or 25 give
        // many.
        int mod100 = count % 100;
        if (mod100 is >= 11 and <= 14)
        {
            return many;
        }

        return (count % 10) switch
        {
            1 => one,
            2 or 3 or 4 => few,
            _ => many
        };
    }

    /// <summary>Применить результат опроса состояния.</summary>
    public void ApplyStatus(string code, string description, bool isOk)
    {
        // Sets the same three properties as RunStatusAsync, so a status obtained elsewhere looks
        // the same as a polled one.
        StatusCode = code;
        StatusText = description;
        StatusIsOk = isOk;
    }

    public void ApplyMileage(PrinterMileage mileage)
    {
        Mileage = mileage;
    }

    /// <summary>
    /// Счётчики маркировок и метража.
    /// </summary>
    private async Task RunMileageAsync()
    {
        await RunAsync(async () =>
        {
            PrinterMileage mileage = await Printer.QueryMileageAsync();
            Mileage = mileage;
            // Three outcomes: no counters at all, counters with a label count, or length only when
            // LabelCount is zero or less.
            StatusText = mileage.IsEmpty
                ? "Принтер не вернул счётчики"
                : mileage.LabelCount > 0
                    ? $"Маркировок {mileage.LabelCount:N0}, метраж {mileage.PrintLengthMeters:N0} м"
                    : $"Метраж {mileage.PrintLengthMeters:N0} м (счётчик маркировок эта прошивка не отдаёт)";
        }, "", "Ошибка чтения счётчиков");
    }

    /// <summary>
    /// Проверка связи: запрос конфигурации и замер времени ответа.
    /// </summary>
    private async Task RunCommunicationAsync()
    {
        await RunAsync(async () =>
        {
            // The stopwatch covers only the query round trip; it stops before parsing, so the time
            // shown excludes ParseConfig.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            string response = await Printer.QueryAsync(PrinterCommands.GetConfig, false, 3, 12000, true);
            stopwatch.Stop();

            // A null or blank reply is reported as no answer and returns before parsing, so
            // ParseConfig never gets an empty reply.
            if (string.IsNullOrWhiteSpace(response))
            {
                Communication = "Принтер не отвечает";
                StatusText = Communication;
                return;
            }

            PrinterConfig config = ConfigParserService.ParseConfig(response);
            // For example, a reply after 85 ms gives text with 85 followed by the parsed model and
            // firmware version.
            Communication = $"Ответ за {stopwatch.ElapsedMilliseconds} мс · {config.Model} {config.FirmwareVersion}";
            StatusText = "Связь установлена";
        }, "", "Ошибка теста связи");
    }

    /// <summary>
    /// Опрос состояния ~S,CHECK.
    /// </summary>
    private async Task RunStatusAsync()
    {
        await RunAsync(async () =>
        {
            // This is the only query here that passes true as the second argument.
            string response = await Printer.QueryAsync(PrinterCommands.GetStatus, true, 3, 12000, true);
            (string code, string description, _) = ConfigParserService.ParseStatus(response);
            StatusCode = code;
            StatusText = description;
            // The ready flag is derived from the code via PrinterStatusCodes.IsReady; the third
            // tuple item from ParseStatus is discarded.
            StatusIsOk = PrinterStatusCodes.IsReady(code);
        }, "", "Ошибка опроса состояния");
    }

    /// <summary>
    /// Звук: ^XSET,BUZZER,1 на 1,2 секунды.
    /// </summary>
    private async Task RunBuzzerAsync()
    {
        await RunAsync(async () =>
        {
            await Printer.SendAsync(PrinterCommands.EnableBuzzer);
            // The buzzer stays on for the 1200 ms between the enable and disable commands, the 1.2
            // seconds named in the success text.
            await Task.Delay(1200);
            await Printer.SendAsync(PrinterCommands.DisableBuzzer);
        }, "Звук включен на 1,2 секунды", "");
    }

    /// <summary>
    /// Отрез: ~S,FEED и ^XSETCUT,DOCUTTING,1.
    /// </summary>
    private async Task RunCutterAsync()
    {
        await RunAsync(async () =>
        {
            await Printer.SendAsync(PrinterCommands.Feed);
            // Material is fed first, then after a 200 ms pause a single cut is requested.
            await Task.Delay(200);
            await Printer.SendAsync(PrinterCommands.CutOnce);
        }, "Подача и отрез выполнены", "");
    }

    public override Task RefreshAsync() => Task.CompletedTask;

    protected override void OnConnectionChanged()
    {
        // Results from the previous connection are dropped. Assigning new objects through the
        // setters raises HasDots, HasMileage and the counter texts.
        Dots = new ObservableCollection<DotTestResult>();
        Mileage = new PrinterMileage();
        Communication = string.Empty;
        StatusCode = string.Empty;
        // StatusIsOk stays false until the next status poll sets it.
        StatusText = "Принтер подключён — нажмите «Опросить состояние»";
        StatusIsOk = false;
    }
}
