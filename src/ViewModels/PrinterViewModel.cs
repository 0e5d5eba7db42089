/*
 * Holds the state and commands of the printer page. Each printer action runs through the base
 * RunAsync, which lets only one run at a time and writes a status line when it ends. Status,
 * counters and configuration arrive in two ways: from the shell through the Apply methods, or from
 * the page's own queries. ApplyConfig turns the configuration into text readouts and a label
 * preview scaled to fit a fixed stage. When the connection changes, everything read from the
 * device is reset. BuildTiles fills the action tiles once, and SetPages must be called before the
 * settings command can navigate anywhere.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using WelbeFen.Models;
using WelbeFen.Service;
using ReactiveUI;

namespace WelbeFen.ViewModels;

/// <summary>
/// Printer tab: quick action tiles, dense device-info readouts (speed,
/// density, sensor) and a drawn preview of the configured label size.
/// </summary>
public class PrinterViewModel : SectionViewModel
{
    /// <summary>
    /// Local belief about dump mode, changed only after the matching command has been sent without
    /// throwing.
    /// </summary>
    private bool _isDumpMode;
    private bool _isCommandMode;
    private bool _mileageFailed;
    /// <summary>
    /// Set by SetPages; until then, or when the sequence holds no SettingsViewModel,
    /// OpenSettingsCommand does nothing.
    /// </summary>
    private System.Collections.IEnumerable? _pages;

    public PrinterViewModel(PrinterConnectionService printer, DialogService dialogs)
        : base(printer, dialogs)
    {
        PageTitle = "Принтер";
        PageSubtitle = "Подключение, быстрые действия и состояние узлов";

        // RunAsync ignores the call while another action on this page is busy, so a second click
        // during a send is dropped silently.
        ToggleDumpCommand = ReactiveCommand.CreateFromTask(() => RunAsync(ToggleDumpAsync, failureMessage: "Ошибка режима дампа"));
        // Only a local flag, not wrapped in RunAsync, so it can be switched even while a send is
        // in progress.
        ToggleCommandModeCommand = ReactiveCommand.CreateFromTask(() => { IsCommandMode = !IsCommandMode; return Task.CompletedTask; });
        SendCustomCommand = ReactiveCommand.CreateFromTask(() => RunAsync(SendCustomAsync, failureMessage: "Ошибка отправки команды"));
        QueryCustomCommand = ReactiveCommand.CreateFromTask(() => RunAsync(QueryCustomAsync, failureMessage: "Ошибка запроса"));
        // RefreshMileageAsync wraps itself in RunAsync, so it gets its own failure message.
        RefreshMileageCommand = ReactiveCommand.CreateFromTask(RefreshMileageAsync);
        RefreshStatusCommand = ReactiveCommand.CreateFromTask(RefreshStatusAsync);
        OpenSettingsCommand = ReactiveCommand.CreateFromTask(() =>
        {
            // Takes the first SettingsViewModel among the pages; if RequestNavigation is not
            // wired, nothing happens.
            var settings = _pages?.OfType<SettingsViewModel>().FirstOrDefault();
            if (settings is not null) RequestNavigation?.Invoke(settings);
            return Task.CompletedTask;
        });
    }

    /// <summary>Switches the shell to another page; wired by the shell.</summary>
    public Action<object>? RequestNavigation { get; set; }

    public bool IsCommandMode
    {
        get => _isCommandMode;
        set => this.RaiseAndSetIfChanged(ref _isCommandMode, value);
    }

    public bool IsDumpMode
    {
        get => _isDumpMode;
        // The setter also raises DumpModeTitle, because that title is computed from this flag.
        private set
        {
            this.RaiseAndSetIfChanged(ref _isDumpMode, value);
            this.RaisePropertyChanged(nameof(DumpModeTitle));
        }
    }

    /// <summary>
    /// Computed from IsDumpMode, whose setter raises its change notice.
    /// </summary>
    public string DumpModeTitle => IsDumpMode ? "Режим дампа включён" : "Режим дампа";

    /// <summary>
    /// The custom command box starts with the configuration query text.
    /// </summary>
    private string _commandText = PrinterCommands.GetConfig;
    public string CommandText { get => _commandText; set => this.RaiseAndSetIfChanged(ref _commandText, value); }

    public ObservableCollection<ActionTile> Tiles { get; } = new();

    private PrinterMileage _mileage = new();

    public PrinterMileage Mileage
    {
        get => _mileage;
        // Every text derived from Mileage is raised here, so a new derived property must be added
        // to this list or the view will not refresh it.
        private set
        {
            this.RaiseAndSetIfChanged(ref _mileage, value);
            this.RaisePropertyChanged(nameof(HasMileage));
            this.RaisePropertyChanged(nameof(LabelCountText));
            this.RaisePropertyChanged(nameof(MileageText));
            this.RaisePropertyChanged(nameof(MileageNote));
            this.RaisePropertyChanged(nameof(CutCountText));
        }
    }

    /// <summary>True once the printer returned counters.</summary>
    public bool HasMileage => !Mileage.IsEmpty;

    /// <summary>
    /// The main odometer is the label count; the raw print length is shown
    /// separately.
    /// </summary>
    public string LabelCountText => Mileage.LabelCount > 0 ? Mileage.LabelCount.ToString("N0") : "—";

    /// <summary>
    /// Zero or negative lengths show a dash instead of a number.
    /// </summary>
    public string MileageText => Mileage.PrintLengthMeters > 0 ? Mileage.PrintLengthMeters.ToString("N0") : "—";

    /// <summary>One-line provenance under the numbers.</summary>
    public string MileageNote => !HasMileage
        ? MileageFailed ? "принтер не отдаёт пробег — эта прошивка не поддерживает счётчики" : "нажмите «Пробег»"
        : Mileage.LabelCount > 0
            ? $"метраж {Mileage.PrintLengthMeters:N0} м · маркировок {Mileage.LabelCount:N0}"
            : $"метраж {Mileage.PrintLengthMeters:N0} м · счётчик маркировок прошивка не отдаёт";

    public bool MileageFailed
    {
        get => _mileageFailed;
        // MileageNote depends on this flag, so it is raised here as well.
        private set { this.RaiseAndSetIfChanged(ref _mileageFailed, value); this.RaisePropertyChanged(nameof(MileageNote)); }
    }

    public string CutCountText => Mileage.CutterCounter > 0 ? Mileage.CutterCounter.ToString("N0") : "—";

    /// <summary>
    /// These readouts are plain properties without change notices; ApplyConfig and
    /// OnConnectionChanged raise their changes by hand after assigning them.
    /// </summary>
    public string SpeedText { get; private set; } = "—";
    public string DarkText { get; private set; } = "—";

    /// <summary>Label dimensions, e.g. "98 × 127".</summary>
    public string LabelSizeText { get; private set; } = "—";

    public string SensorText { get; private set; } = "—";

    /// <summary>Width of the preview label, in screen pixels.</summary>
    public double PreviewLabelWidth { get; private set; }

    public double PreviewLabelHeight { get; private set; }

    /// <summary>Barcode-like ticks spread across the preview label.</summary>
    public ObservableCollection<BarcodeBar> PreviewBars { get; private set; } = new();

    /// <summary>Mm text under the preview label, e.g. "98 × 127 мм · зазор 3 мм".</summary>
    public string MediaSummary { get; private set; } = "—";

    /// <summary>The preview stage the label is scaled into (mm-proportional inside).</summary>
    private const double PreviewStageWidth = 244;

    private const double PreviewStageHeight = 104;

    private bool _hasPreview;

    public bool HasPreview
    {
        get => _hasPreview;
        private set => this.RaiseAndSetIfChanged(ref _hasPreview, value);
    }

    private string _statusCode = string.Empty;

    private string _printerStatusText = "Принтер не опрошен";

    public string PrinterStatusText
    {
        get => _printerStatusText;
        private set => this.RaiseAndSetIfChanged(ref _printerStatusText, value);
    }

    private bool _statusIsOk;

    public bool StatusIsOk
    {
        get => _statusIsOk;
        private set
        {
            // The two computed flags below depend on StatusIsOk, so both are raised here.
            this.RaiseAndSetIfChanged(ref _statusIsOk, value);
            this.RaisePropertyChanged(nameof(IsPrinterReady));
            this.RaisePropertyChanged(nameof(IsPrinterUnreachable));
        }
    }

    /// <summary>Only a live link can be "ready" — "связь" with a stale ready code is a lie.</summary>
    public bool IsPrinterReady => IsConnected && StatusIsOk;

    /// <summary>
    /// True while connected but not ready, which includes a status that has not been polled yet.
    /// </summary>
    public bool IsPrinterUnreachable => IsConnected && !StatusIsOk;

    public string StatusCode
    {
        get => _statusCode;
        private set => this.RaiseAndSetIfChanged(ref _statusCode, value);
    }

    public ReactiveCommand<Unit, Unit> ToggleDumpCommand { get; }

    public ReactiveCommand<Unit, Unit> ToggleCommandModeCommand { get; }

    public ReactiveCommand<Unit, Unit> SendCustomCommand { get; }

    public ReactiveCommand<Unit, Unit> QueryCustomCommand { get; }

    public ReactiveCommand<Unit, Unit> RefreshMileageCommand { get; }

    public ReactiveCommand<Unit, Unit> RefreshStatusCommand { get; }

    public ReactiveCommand<Unit, Unit> OpenSettingsCommand { get; }

    /// <summary>
    /// Safe to call more than once: the tiles are added only while the collection is empty.
    /// </summary>
    public void BuildTiles()
    {
        if (Tiles.Count > 0)
        {
            return;
        }

        // Each tile's command runs its action through RunAsync, and the success message quotes the
        // tile title and code.
        Tiles.Add(CreateTile("Тестовая печать", "IconPrinter", "Печать тестовой маркировки", TestLabelAsync, TileKind.Action));
        Tiles.Add(CreateTile("Калибровка", "IconTarget", PrinterCommands.AutoSensing, AutoSensingAsync));
        Tiles.Add(CreateTile("Подача материала", "IconFeed", PrinterCommands.Feed, () => Printer.SendAsync(PrinterCommands.Feed)));
        Tiles.Add(CreateTile("Самопроверка/Получение IP-адреса", "IconDoc", PrinterCommands.SelfTest, () => Printer.SendAsync(PrinterCommands.SelfTest)));
        Tiles.Add(CreateTile("Тест печатающей головки", "IconChip", PrinterCommands.PrintHeadTest, () => Printer.SendAsync(PrinterCommands.PrintHeadTest)));
        // The code string is only shown and quoted in the success message; what is actually sent
        // is decided by the action.
        Tiles.Add(CreateTile("Тест звука", "IconGauge", "^XSET,BUZZER", BuzzerAsync));
        Tiles.Add(CreateTile("Тест отрезчика", "IconSliders", "^XSETCUT,DOCUTTING", CutterAsync));
        Tiles.Add(CreateTile("Состояние", "IconCheck", PrinterCommands.GetStatus, QueryStatusAsync));
        Tiles.Add(CreateTile("Очистить буфер", "IconCancel", PrinterCommands.ClearBuffer, () => Printer.SendAsync(PrinterCommands.ClearBuffer)));
        // Danger tiles go through a confirmation dialog inside their action before anything is
        // sent.
        Tiles.Add(CreateTile("Перезапустить принтер", "IconReboot", PrinterCommands.ResetPrinter, ResetAsync, TileKind.Danger));
        Tiles.Add(CreateTile("Заводские настройки", "IconWarn", PrinterCommands.FactoryReset, FactoryResetAsync, TileKind.Danger));
    }

    public void SetPages(System.Collections.IEnumerable pages) => _pages = pages;

    private string _printerName = string.Empty;

    public string PrinterName
    {
        get => _printerName;
        private set => this.RaiseAndSetIfChanged(ref _printerName, value);
    }

    private string _printerSerial = string.Empty;

    public string PrinterSerial
    {
        get => _printerSerial;
        private set => this.RaiseAndSetIfChanged(ref _printerSerial, value);
    }

    private string _printerDetail = string.Empty;

    public string PrinterDetail
    {
        get => _printerDetail;
        private set => this.RaiseAndSetIfChanged(ref _printerDetail, value);
    }

    private string _printerAddress = string.Empty;

    public string PrinterAddress
    {
        get => _printerAddress;
        private set { this.RaiseAndSetIfChanged(ref _printerAddress, value); this.RaisePropertyChanged(nameof(HasPrinterAddress)); }
    }

    public bool HasPrinterAddress => PrinterAddress.Length > 0;

    /// <summary>
    /// An empty code shows a dash and "not answered". Example: code "A" with remaining 2 gives
    /// Describe("A") followed by " · в очереди 2". The caller decides isOk.
    /// </summary>
    public void ApplyStatus(string code, bool isOk, int remaining)
    {
        StatusCode = code.Length > 0 ? code : "—";
        PrinterStatusText = code.Length == 0 ? "Принтер не ответил" : remaining > 0
            ? $"{PrinterStatusCodes.Describe(code)} · в очереди {remaining}"
            : PrinterStatusCodes.Describe(code);
        StatusIsOk = isOk;
    }

    public void ApplyMileage(PrinterMileage mileage) => Mileage = mileage;

    public void ApplyConfig(PrinterConfig config)
    {
        // A blank model leaves the name empty, while a blank serial shows a dash.
        PrinterName = string.IsNullOrWhiteSpace(config.Model) ? string.Empty : config.Model;
        PrinterSerial = string.IsNullOrWhiteSpace(config.SerialNumber) ? "—" : config.SerialNumber;
        // The serial-port settings are preferred, with a "COM " prefix; when they are empty, the
        // MAC address is shown instead.
        PrinterDetail = config.SerialPortSettings.Length > 0 ? "COM " + config.SerialPortSettings : config.MacAddress;
        SpeedText = string.IsNullOrWhiteSpace(config.Speed) ? "—" : config.Speed;
        DarkText = string.IsNullOrWhiteSpace(config.Darkness) ? "—" : config.Darkness;
        LabelSizeText = !string.IsNullOrWhiteSpace(config.LabelWidth) && !string.IsNullOrWhiteSpace(config.LabelLength)
            ? config.LabelWidth + " × " + config.LabelLength
            : "—";

        var sensor = config.SensorSetting;
        // Keeps the text before the first '(' and trims it, so "Gap (auto)" shows "Gap". A '(' at
        // index 0 keeps the whole text.
        var paren = sensor.IndexOf('(');
        SensorText = string.IsNullOrWhiteSpace(sensor) ? "—" : paren > 0 ? sensor[..paren].Trim() : sensor;

        // The preview is rebuilt before the readout changes are raised, so the preview properties
        // are already set when those notices go out.
        RebuildPreview(config);

        this.RaisePropertyChanged(nameof(SpeedText));
        this.RaisePropertyChanged(nameof(DarkText));
        this.RaisePropertyChanged(nameof(LabelSizeText));
        this.RaisePropertyChanged(nameof(SensorText));
    }

    /// <summary>
    /// Draws the configured label to scale: size in mm, the gap, and bars
    /// across the label.
    /// </summary>
    private void RebuildPreview(PrinterConfig config)
    {
        // Any unparseable or non-positive dimension hides the preview; the earlier bars and
        // summary stay in place but are hidden by HasPreview.
        if (!NumberText.TryParse(config.LabelWidth, out var width)
            || !NumberText.TryParse(config.LabelLength, out var length)
            || width <= 0 || length <= 0)
        {
            HasPreview = false;
            return;
        }

        // A gap of 0 or less is described as continuous media.
        var gap = config.GapMm;
        var scale = LabelPreview.GetScale(width, length, PreviewStageWidth, PreviewStageHeight);
        PreviewLabelWidth = Math.Round(width * scale);
        PreviewLabelHeight = Math.Round(length * scale);
        // A new collection instance replaces the old one instead of being mutated, so PreviewBars
        // has to be raised by hand below.
        PreviewBars = LabelPreview.BuildBars(PreviewLabelWidth);
        // Example: width 98, length 127, gap 3 gives "98 × 127 мм · зазор 3 мм". The format 0.#
        // keeps at most one decimal, so 98.25 shows as 98.3.
        MediaSummary = gap > 0
            ? $"{width:0.#} × {length:0.#} мм · зазор {gap:0.#} мм"
            : $"{width:0.#} × {length:0.#} мм · непрерывный";
        HasPreview = true;

        this.RaisePropertyChanged(nameof(PreviewBars));
        this.RaisePropertyChanged(nameof(PreviewLabelWidth));
        this.RaisePropertyChanged(nameof(PreviewLabelHeight));
        this.RaisePropertyChanged(nameof(MediaSummary));
    }

    private async Task TestLabelAsync()
    {
        // A small real label.
        await Printer.SendAsync(PrinterCommands.TestLabel);
    }

    private async Task AutoSensingAsync()
    {
        await Printer.SendAsync(PrinterCommands.AutoSensing);
    }

    private async Task BuzzerAsync()
    {
        // The buzzer sounds for about 1.2 seconds and is then switched off.
        await Printer.SendAsync(PrinterCommands.EnableBuzzer);
        await Task.Delay(1200);
        await Printer.SendAsync(PrinterCommands.DisableBuzzer);
    }

    private async Task CutterAsync()
    {
        // Feeds the material first, waits 200 ms, then cuts once.
        await Printer.SendAsync(PrinterCommands.Feed);
        await Task.Delay(200);
        await Printer.SendAsync(PrinterCommands.CutOnce);
    }

    /// <summary>
    /// Public so the shell can trigger it; the status tile calls QueryStatusAsync directly, because
    /// it already runs inside the tile's own RunAsync.
    /// </summary>
    public Task RefreshStatusAsync() => RunAsync(QueryStatusAsync, failureMessage: "Ошибка опроса состояния");

    /// <summary>
    /// The status query itself; the «Состояние» tile runs it inside the tile's own RunAsync.
    /// </summary>
    private async Task QueryStatusAsync()
    {
        var raw = await Printer.QueryAsync(PrinterCommands.GetStatus, true, 3, 12000);
        // Splits the raw reply into the status code, a readable text and the queue count.
        var (code, text, remaining) = ConfigParserService.ParseStatus(raw);
        StatusCode = code.Length > 0 ? code : "—";
        // We ask the printer itself, so a silent printer reports as such and
        // never keeps the last link result on screen.
        PrinterStatusText = code.Length == 0 ? "Принтер не ответил" : remaining > 0
            ? $"{text} · в очереди {remaining}"
            : text;
        // Readiness is judged from the code here, while ApplyStatus takes it from its caller.
        StatusIsOk = PrinterStatusCodes.IsReady(code);
    }

    private async Task RefreshMileageAsync()
    {
        // Mileage is assigned even when the reply is empty, which clears counters shown earlier.
        await RunAsync(async () =>
        {
            var mileage = await Printer.QueryMileageAsync();
            Mileage = mileage;
            // It counts as a failure only when the reply is empty while the link is up; an empty
            // reply while disconnected keeps the prompt note.
            MileageFailed = mileage.IsEmpty && Printer.IsConnected;
        }, failureMessage: "Ошибка чтения пробега");
    }

    private async Task ResetAsync()
    {
        // On cancel nothing is sent.
        if (!await Dialogs.ConfirmAsync("Перезапустить принтер",
            "Принтер будет перезапущен. Убедитесь, что печать не прервётся.", "Перезапустить"))
        {
            return;
        }

        await Printer.SendAsync(PrinterCommands.ResetPrinter);
    }

    private async Task FactoryResetAsync()
    {
        if (!await Dialogs.ConfirmAsync("Сброс к заводским настройкам",
            "Пользовательские настройки, форматы, шрифты и графика будут удалены. Действие необратимо.",
            "Сбросить всё"))
        {
            return;
        }

        // Resets to factory settings, waits 1.5 seconds, then restarts the printer.
        await Printer.SendAsync(PrinterCommands.FactoryReset);
        await Task.Delay(1500);
        await Printer.SendAsync(PrinterCommands.ResetPrinter);
    }

    private async Task ToggleDumpAsync()
    {
        // Dump mode is left by sending a feed; if the send throws, RunAsync catches it and the
        // flag keeps its old value.
        if (IsDumpMode)
        {
            await Printer.SendAsync(PrinterCommands.Feed);
            IsDumpMode = false;
            return;
        }

        await Printer.SendAsync(PrinterCommands.EnterDumpMode);
        IsDumpMode = true;
    }

    private async Task SendCustomAsync()
    {
        // Blank text sends nothing; otherwise the text is sent trimmed.
        if (!string.IsNullOrWhiteSpace(CommandText))
        {
            await Printer.SendAsync(CommandText.Trim());
        }
    }

    private async Task QueryCustomAsync()
    {
        if (!string.IsNullOrWhiteSpace(CommandText))
        {
            // The reply is not used here.
            await Printer.QueryAsync(CommandText.Trim());
        }
    }

    /// <summary>
    /// This page loads nothing on refresh; its data comes from the Apply methods and its own
    /// commands.
    /// </summary>
    public override Task RefreshAsync() => Task.CompletedTask;

    /// <summary>
    /// Runs on the UI thread through the base class and clears everything read from the previous
    /// device. The name becomes empty while serial and detail become dashes, and the address is
    /// taken from the service again.
    /// </summary>
    protected override void OnConnectionChanged()
    {
        Mileage = new PrinterMileage();
        MileageFailed = false;
        IsDumpMode = false;
        PrinterName = string.Empty;
        PrinterSerial = "—";
        PrinterDetail = "—";
        PrinterAddress = Printer.NetworkAddress;
        StatusCode = string.Empty;
        PrinterStatusText = "Принтер не опрошен";
        StatusIsOk = false;
        HasPreview = false;
        PreviewBars = new ObservableCollection<BarcodeBar>();
        MediaSummary = "—";
        // A chained assignment of plain properties, so their changes are raised explicitly below.
        SpeedText = DarkText = LabelSizeText = SensorText = "—";
        this.RaisePropertyChanged(nameof(PreviewBars));
        this.RaisePropertyChanged(nameof(MediaSummary));
        this.RaisePropertyChanged(nameof(SpeedText));
        this.RaisePropertyChanged(nameof(DarkText));
        this.RaisePropertyChanged(nameof(LabelSizeText));
        this.RaisePropertyChanged(nameof(SensorText));
    }

    /// <summary>
    /// Kind defaults to Action; pass Danger for destructive tiles.
    /// </summary>
    private ActionTile CreateTile(string title, string icon, string code, Func<Task> action, TileKind kind = TileKind.Action)
    {
        return new ActionTile
        {
            Title = title,
            IconKey = icon,
            Code = code,
            Kind = kind,
            Command = ReactiveCommand.CreateFromTask(() => RunAsync(action, successMessage: $"{title}: команда {code} отправлена"))
        };
    }
}
