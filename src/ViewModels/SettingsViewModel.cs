/*
 * Backs a label printer settings page: label size, darkness, speed, print mode, media kind,
 * offsets, stop position and the printer's TCP address. ReadAsync fetches and parses the printer
 * configuration, and ApplyConfig copies it into the fields while clearing the "edited" flags, so
 * values the printer reported are not sent back to it. ApplyAsync sends the list that
 * BuildCommands produces, pausing between commands, and then clears the flags for the values it
 * sent. Bound setters go through SetField, which also refreshes the dependent texts and the
 * command preview, and rebuilds the minimap when the label size changes. The network part reads
 * `^NS` into a three-state DHCP/static flag and writes a static or DHCP address after a
 * confirmation dialog, dropping the connection when the address may change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using WelbeFen.Models;
using WelbeFen.Service;
using ReactiveUI;

namespace WelbeFen.ViewModels;

/// <summary>
/// Bound by the settings page; every printer call goes through the Printer and Dialogs members of
/// the base class.
/// </summary>
public class SettingsViewModel : SectionViewModel
{
    /// <summary>
    /// The constructor overwrites the width, height, darkness, speed and gap values set here. The
    /// two flags keep these values until a mode or media kind is chosen or a configuration is read.
    /// </summary>
    private double _labelWidthMm = 50;
    private double _labelHeightMm = 30;
    private double _gapMm = 3;
    private double _darkness = 8;
    private int _speed = 4;
    private bool _isThermalTransfer = true;
    private bool _isGapLabels = true;

    /// <summary>
    /// These two enum values decide which segment is highlighted and which mode and gap
    /// BuildCommands emits; the boolean flags only mirror them.
    /// </summary>
    private PrinterMode _printerMode;
    private LabelKind _labelKind;

    /// <summary>
    /// Offsets are held in printer dots and are always clamped through PrinterCommands.ClampOffset
    /// before they are stored.
    /// </summary>
    private int _offsetX;
    private int _offsetY;
    // A dimension is only sent when the operator has actually changed it: applying
    // defaults blindly would change working printers.
    private bool _offsetXEdited;
    private bool _offsetYEdited;
    /// <summary>
    /// Starts as Unknown, becomes Printer when a read reports an offset, and becomes Applied after
    /// a send only if it is not already Printer.
    /// </summary>
    private OffsetSource _offsetSource;

    // The printer can report no offsets at all, in which case the displayed values
    // are what the operator set: not confirmed by the printer.
    private enum OffsetSource
    {
        /// <summary>
        /// Unknown: nothing has been read or sent yet, so the text warns that an offset is sent
        /// only after it is changed.
        /// </summary>
        Unknown,
        Printer,
        Applied
    }

    /// <summary>
    /// Uses the same dot range and the same edited-flag rule as the X/Y offsets.
    /// </summary>
    private int _printFieldOffset;
    private bool _printFieldOffsetEdited;

    /// <summary>
    /// Held in millimetres and clamped through PrinterCommands.ClampStopPosition.
    /// </summary>
    private double _stopPositionMm;
    private bool _stopPositionEdited;

    /// <summary>
    /// An empty summary means no successful read yet. The private setter raises only ReadSummary,
    /// so callers raise HasReadSummary themselves.
    /// </summary>
    private string _readSummary = string.Empty;
    public string ReadSummary { get => _readSummary; private set => this.RaiseAndSetIfChanged(ref _readSummary, value); }

    // Printer resolution and minimap dimensions.
    private const double DotsPerMm = 8;
    /// <summary>
    /// The stage size in which LabelPreview.GetScale fits the label minimap.
    /// </summary>
    private const double StageWidth = 210;
    private const double StageHeight = 200;
    /// <summary>
    /// RebuildPreview replaces this collection as a whole instead of changing it, which is why it
    /// raises the property change itself.
    /// </summary>
    public ObservableCollection<BarcodeBar> PreviewBars { get; private set; } = new();

    public SettingsViewModel(PrinterConnectionService printer, DialogService dialogs)
        : base(printer, dialogs)
    {
        PageTitle = "Настройки";
        PageSubtitle = "Размер маркировки, качество и тип маркировки";

        // Both commands run their work through RunAsync from the base class.
        ReadCommand = ReactiveCommand.CreateFromTask(ReadAsync);
        ApplyCommand = ReactiveCommand.CreateFromTask(ApplyAsync);
        // Must run in the constructor: the three network command properties stay null until
        // InitNetwork assigns them.
        InitNetwork();

        // Speeds 2, 3, 4 and 5, so index 0 is 2 ips. Each option is given SelectSpeed as its
        // handler.
        Speeds = new ObservableCollection<OptionItem>(
            new[] { 2, 3, 4, 5 }.Select(v => new OptionItem($"{v} ips", v, SelectSpeed)));
        PrinterModes = new ObservableCollection<OptionItem>
        {
            new("Термотрансфер", PrinterMode.ThermalTransfer, SelectPrinterMode),
            new("Прямая термопечать", PrinterMode.DirectThermal, SelectPrinterMode)
        };
        LabelKinds = new ObservableCollection<OptionItem>
        {
            new("С зазором", LabelKind.Gap, SelectLabelKind),
            new("Чёрная метка", LabelKind.BlackMark, SelectLabelKind),
            new("Сплошная лента", LabelKind.Continuous, SelectLabelKind)
        };

        // These overwrite the field initialisers and must run before RebuildPreview and
        // RefreshSegments so the first preview and segment highlight match them. _speedIndex 0 is
        // the 2 ips entry in Speeds, the same as _speed.
        _labelWidthMm = 35;
        _labelHeightMm = 10;
        _darkness = 14;
        _speed = 2;
        _speedIndex = 0;
        _gapMm = 3;

        // Needed here because the fields above were assigned directly, which skips the preview
        // rebuild that SetField would trigger.
        RebuildPreview();
        RefreshSegments();
    }

    // ------------------------------------------------------------------
    // Bound properties
    // ------------------------------------------------------------------

    public double LabelWidthMm { get => _labelWidthMm; set => SetField(ref _labelWidthMm, value); }
    /// <summary>
    /// Like LabelWidthMm, these setters go through SetField, so every change also refreshes
    /// DimensionText, DarknessText and CommandPreview.
    /// </summary>
    public double LabelHeightMm { get => _labelHeightMm; set => SetField(ref _labelHeightMm, value); }
    public double GapMm { get => _gapMm; set => SetField(ref _gapMm, value); }
    public double Darkness { get => _darkness; set => SetField(ref _darkness, value); }
    public int Speed { get => _speed; set => SetField(ref _speed, value); }

    /// <summary>
    /// These flags only mirror _printerMode and _labelKind. BuildCommands reads the enums, not the
    /// flags.
    /// </summary>
    public bool IsThermalTransfer { get => _isThermalTransfer; set => SetField(ref _isThermalTransfer, value); }
    public bool IsGapLabels { get => _isGapLabels; set => SetField(ref _isGapLabels, value); }

    /// <summary>
    /// Example: width 35, height 10 and gap 3 give "35 × 10 мм · зазор 3 мм". Continuous tape drops
    /// the gap and appends "непрерывный" instead.
    /// </summary>
    public string DimensionText =>
        $"{LabelWidthMm:0.#} × {LabelHeightMm:0.#} мм" +
        (_labelKind == LabelKind.Continuous ? " · непрерывный" : $" · зазор {GapMm:0.#} мм");

    /// <summary>
    /// Rounds to a whole number, so darkness 14 shows as "14 из 19".
    /// </summary>
    public string DarknessText => $"{Darkness:0} из 19";

    /// <summary>
    /// The value is clamped before the comparison, so input that clamps to the current value does
    /// not mark the axis as edited. The flag is set before SetField so the CommandPreview it raises
    /// already contains the SET command.
    /// </summary>
    public int OffsetX
    {
        get => _offsetX;
        set
        {
            value = PrinterCommands.ClampOffset(value);
            if (value == _offsetX) return;
            _offsetXEdited = true;
            SetField(ref _offsetX, value);
            RaiseOffsetTexts();
        }
    }

    public int OffsetY
    {
        get => _offsetY;
        set
        {
            // Same rule as OffsetX: clamp, skip if unchanged, mark as edited before notifying.
            value = PrinterCommands.ClampOffset(value);
            if (value == _offsetY) return;
            _offsetYEdited = true;
            SetField(ref _offsetY, value);
            RaiseOffsetTexts();
        }
    }

    public int PrintFieldOffset
    {
        get => _printFieldOffset;
        set
        {
            // Clamped to the same dot range as the X/Y offsets. SetField does not know about the
            // millimetre text, so this setter raises it itself.
            value = PrinterCommands.ClampOffset(value);
            if (value == _printFieldOffset) return;
            _printFieldOffsetEdited = true;
            SetField(ref _printFieldOffset, value);
            this.RaisePropertyChanged(nameof(PrintFieldOffsetMmText));
        }
    }

    public string PrintFieldOffsetMmText => FormatOffsetMm(PrintFieldOffset);

    public double StopPositionMm
    {
        get => _stopPositionMm;
        set
        {
            // double.Equals treats two NaN values as equal, unlike ==. The edited flag is set
            // before SetField for the same preview reason as the offsets.
            value = PrinterCommands.ClampStopPosition(value);
            if (value.Equals(_stopPositionMm)) return;
            _stopPositionEdited = true;
            SetField(ref _stopPositionMm, value);
        }
    }

    // 0..40 mm.
    public double StopPositionMin => PrinterCommands.StopPositionMin;
    public double StopPositionMax => PrinterCommands.StopPositionMax;

    // Printer-local coordinate range in dots.
    public int OffsetMin => PrinterCommands.OffsetMin;
    public int OffsetMax => PrinterCommands.OffsetMax;

    /// <summary>
    /// Both texts convert dots to millimetres through FormatOffsetMm.
    /// </summary>
    public string OffsetXMmText => FormatOffsetMm(OffsetX);
    public string OffsetYMmText => FormatOffsetMm(OffsetY);

    /// <summary>
    /// Each text matches one OffsetSource state, so the page can tell a printer-confirmed value
    /// from one that was only sent.
    /// </summary>
    public string OffsetSourceText => _offsetSource switch
    {
        OffsetSource.Printer => "Значения прочитаны из принтера",
        OffsetSource.Applied => "Принтер не сообщает смещения — показаны последние отправленные значения",
        _ => "Принтер не сообщает смещения — команда уйдёт только после изменения значения"
    };

    public bool OffsetFromPrinter => _offsetSource == OffsetSource.Printer;

    /// <summary>
    /// Divides by 8 dots per mm and uses invariant formatting with an explicit sign. For example,
    /// 12 dots give "≈ +1.5 мм", -4 give "≈ -0.5 мм" and 0 gives "≈ 0 мм".
    /// </summary>
    private static string FormatOffsetMm(int dots)
    {
        return "≈ " + (dots / DotsPerMm).ToString(
            "+0.0;-0.0;0", CultureInfo.InvariantCulture) + " мм";
    }

    /// <summary>
    /// The offset setters, SetOffsetsFromPrinter and ApplyAsync all call this after changing an
    /// offset or its source.
    /// </summary>
    private void RaiseOffsetTexts()
    {
        this.RaisePropertyChanged(nameof(OffsetXMmText));
        this.RaisePropertyChanged(nameof(OffsetYMmText));
        this.RaisePropertyChanged(nameof(OffsetSourceText));
        this.RaisePropertyChanged(nameof(OffsetFromPrinter));
    }

    /// <summary>
    /// Fills the displayed offsets with values the printer itself reported. Until the
    /// operator edits a field, no matching SET command is sent.
    /// </summary>
    private void SetOffsetsFromPrinter(int? x, int? y)
    {
        // When both values are missing, the source state (Unknown or Applied) stays as it is. The
        // backing fields are written directly, because the setters would mark the axes as edited.
        if (x == null && y == null) return;

        if (x != null)
        {
            _offsetX = PrinterCommands.ClampOffset(x.Value);
            _offsetXEdited = false;
            this.RaisePropertyChanged(nameof(OffsetX));
        }

        if (y != null)
        {
            _offsetY = PrinterCommands.ClampOffset(y.Value);
            _offsetYEdited = false;
            this.RaisePropertyChanged(nameof(OffsetY));
        }

        // Becomes Printer even when only one axis was reported.
        _offsetSource = OffsetSource.Printer;
        RaiseOffsetTexts();
        // Clearing the edited flags removes the SET commands, so the preview text changes.
        this.RaisePropertyChanged(nameof(CommandPreview));
    }

    /// <summary>
    /// Set only after a read that returned a configuration; nothing here resets it.
    /// </summary>
    public bool HasRead { get; private set; }

    public bool HasReadSummary => ReadSummary.Length > 0;

    /// <summary>
    /// Rebuilt on every get, so it shows exactly the lines ApplyAsync would send at that moment,
    /// one per line.
    /// </summary>
    public string CommandPreview => string.Join("\n", BuildCommands());

    /// <summary>
    /// Set only by RebuildPreview, which raises their change notifications.
    /// </summary>
    public double PreviewLabelWidth { get; private set; }
    public double PreviewLabelHeight { get; private set; }
    public double PreviewScale { get; private set; }

    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ReadCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ApplyCommand { get; }

    public ObservableCollection<OptionItem> Speeds { get; }
    public ObservableCollection<OptionItem> PrinterModes { get; }
    public ObservableCollection<OptionItem> LabelKinds { get; }

    // ------------------------------------------------------------------
    // Selection helpers
    // ------------------------------------------------------------------

    private int _speedIndex;

    /// <summary>
    /// Speed is matched by index, the other two groups by value. An index of -1, left when a read
    /// reports a speed outside 2–5, highlights no speed.
    /// </summary>
    private void RefreshSegments()
    {
        for (var i = 0; i < Speeds.Count; i++) Speeds[i].IsSelected = i == _speedIndex;
        foreach (var item in PrinterModes) item.IsSelected = (PrinterMode)item.Value == _printerMode;
        foreach (var item in LabelKinds) item.IsSelected = (LabelKind)item.Value == _labelKind;

        this.RaisePropertyChanged(nameof(DimensionText));
        this.RaisePropertyChanged(nameof(CommandPreview));
    }

    private void SelectSpeed(object value)
    {
        // Values that no option carries are ignored. For example, 4 gives index 2.
        if (value is int ips && Speeds.Any(o => o.Value is int n && n == ips))
        {
            _speedIndex = Speeds.ToList().FindIndex(o => o.Value is int n && n == ips);
            Speed = ips;
            RefreshSegments();
        }
    }

    private void SelectPrinterMode(object value)
    {
        // The enum is set before the flag, so the CommandPreview raised by the flag's SetField
        // already shows the new mode. RefreshSegments raises it again when the flag did not
        // change.
        _printerMode = (PrinterMode)value;
        IsThermalTransfer = _printerMode == PrinterMode.ThermalTransfer;
        RefreshSegments();
    }

    private void SelectLabelKind(object value)
    {
        // Black mark and gap both count as gap labels, so both send GapMm. Only continuous tape
        // sends a gap of 0.
        _labelKind = (LabelKind)value;
        IsGapLabels = _labelKind != LabelKind.Continuous;
        RefreshSegments();
    }

    // ------------------------------------------------------------------
    // Commands
    // ------------------------------------------------------------------

    private IReadOnlyList<string> BuildCommands()
    {
        // Millimetres are rounded to whole numbers, so 35.4 mm becomes ^W35. Example with thermal
        // transfer, 35 × 10 mm, gap 3, darkness 14 and speed 2: "^AT", SetLabelMode(10, 3),
        // "^W35", "^H14", "^S2".
        var width = (int)Math.Round(LabelWidthMm);
        var height = (int)Math.Round(LabelHeightMm);
        var gap = _labelKind == LabelKind.Continuous ? 0 : (int)Math.Round(GapMm);
        var darkness = (int)Math.Round(Darkness);

        var commands = new List<string>
        {
            _printerMode == PrinterMode.ThermalTransfer ? "^AT" : "^AD",
            PrinterCommands.SetLabelMode(height, gap),
            $"^W{width}",
            $"^H{darkness}",
            $"^S{Speed}"
        };

        // The base commands are always sent. Each optional command is added only while its edited
        // flag is set.
        if (_offsetXEdited) commands.Add(PrinterCommands.SetOffsetX(OffsetX));
        if (_offsetYEdited) commands.Add(PrinterCommands.SetOffsetY(OffsetY));
        if (_printFieldOffsetEdited) commands.Add(PrinterCommands.SetPrintFieldOffset(PrintFieldOffset));
        if (_stopPositionEdited) commands.Add(PrinterCommands.SetStopPosition(StopPositionMm));
        return commands;
    }

    private async Task ReadAsync()
    {
        await RunAsync(async () =>
        {
            // The configuration text can take several seconds to arrive, so the first
            // probe waits up to 12 s.
            var raw = await Printer.QueryAsync(PrinterCommands.GetConfig, false, 3, 12000, true);
            var config = ConfigParserService.ParseConfig(raw);
            // On an empty configuration no field changes and HasRead stays as it was. Only the
            // summary and status report the failure.
            if (config.IsEmpty)
            {
                ReadSummary = "Принтер не вернул конфигурацию";
                this.RaisePropertyChanged(nameof(HasReadSummary));
                StatusText = ReadSummary;
                return;
            }

            ApplyConfig(config);
            // The summary shows model, firmware, sensor setting and free memory, and it is also
            // what makes HasReadSummary true.
            ReadSummary = $"{config.Model} {config.FirmwareVersion} · {config.SensorSetting} · свободно {config.FreeMemory}";
            HasRead = true;
            this.RaisePropertyChanged(nameof(HasRead));
            this.RaisePropertyChanged(nameof(HasReadSummary));
            StatusText = "Настройки прочитаны из принтера";
        }, "", "Ошибка чтения настроек");
    }

    /// <summary>
    /// Also public, so a configuration obtained elsewhere can be pushed in. A value that fails to
    /// parse leaves its field unchanged, and darkness and speed are rounded to whole numbers.
    /// </summary>
    public void ApplyConfig(PrinterConfig config)
    {
        if (NumberText.TryParse(config.LabelWidth, out var width)) LabelWidthMm = width;
        if (NumberText.TryParse(config.LabelLength, out var length)) LabelHeightMm = length;
        if (NumberText.TryParse(config.Darkness, out var darkness)) Darkness = (int)Math.Round(darkness);
        if (NumberText.TryParse(config.Speed, out var speed)) Speed = (int)Math.Round(speed);
        // Taken without a parse check, because PrinterConfig already exposes it as a number.
        GapMm = config.GapMm;

        // The print mode that ConfigParserService writes for a zero gap ("Сплошная лента") is read as
        // continuous; a black-mark setting is read back as Gap because only those two kinds are
        // derived here.
        IsGapLabels = !config.PrintMode.Contains("Сплошная лента", StringComparison.OrdinalIgnoreCase);
        _labelKind = IsGapLabels ? LabelKind.Gap : LabelKind.Continuous;
        // Thermal transfer is assumed only when ^AT appears in the option text. Otherwise the mode
        // is direct thermal.
        _printerMode = config.Options.Contains("^AT", StringComparison.OrdinalIgnoreCase)
            ? PrinterMode.ThermalTransfer
            : PrinterMode.DirectThermal;
        IsThermalTransfer = _printerMode == PrinterMode.ThermalTransfer;
        // Gives -1 when the reported speed is not one of the four options.
        _speedIndex = Speeds.ToList().FindIndex(o => o.Value is int n && n == Speed);
        RefreshSegments();

        SetOffsetsFromPrinter(config.OffsetX, config.OffsetY);

        // Written to the backing field so the value the printer reported is not marked for
        // sending.
        if (config.PrintFieldOffset is { } fieldOffset)
        {
            _printFieldOffset = PrinterCommands.ClampOffset(fieldOffset);
            _printFieldOffsetEdited = false;
            this.RaisePropertyChanged(nameof(PrintFieldOffset));
            this.RaisePropertyChanged(nameof(PrintFieldOffsetMmText));
            this.RaisePropertyChanged(nameof(CommandPreview));
        }

        // Same rule as the field offset: the value is shown but not resent until the operator
        // changes it.
        if (NumberText.TryParse(config.StopPosition, out var position))
        {
            _stopPositionMm = PrinterCommands.ClampStopPosition(position);
            _stopPositionEdited = false;
            this.RaisePropertyChanged(nameof(StopPositionMm));
            this.RaisePropertyChanged(nameof(CommandPreview));
        }

        // Skipped when `^NS` values are already shown or the connection is not TCP.
        ApplyNetworkFromConfig(config);
    }

    private async Task ApplyAsync()
    {
        await RunAsync(async () =>
        {
            // The flags are captured before sending, because BuildCommands reads them. If a send
            // throws, the lambda exits before they are cleared, so the next Apply sends them
            // again.
            var sentOffsets = _offsetXEdited || _offsetYEdited;
            var sentFieldOffset = _printFieldOffsetEdited;
            var sentStopPosition = _stopPositionEdited;
            foreach (var command in BuildCommands())
            {
                await Printer.SendAsync(command);
                // 120 ms between commands, so the commands go out one at a time with a pause
                // between them.
                await Task.Delay(120);
            }
            if (sentFieldOffset || sentStopPosition)
            {
                if (sentFieldOffset) _printFieldOffsetEdited = false;
                if (sentStopPosition) _stopPositionEdited = false;
                this.RaisePropertyChanged(nameof(CommandPreview));
            }
            if (sentOffsets)
            {
                _offsetXEdited = false;
                _offsetYEdited = false;
                // A printer-confirmed source stays Printer; otherwise the offsets are marked as
                // last applied.
                if (_offsetSource != OffsetSource.Printer)
                    _offsetSource = OffsetSource.Applied;
                RaiseOffsetTexts();
                this.RaisePropertyChanged(nameof(CommandPreview));
            }
        }, "Настройки применены", "");
    }

    /// <summary>
    /// Nothing is reloaded on navigation. Reads happen only through ReadCommand, ReadNetworkCommand
    /// or LoadNetworkAsync.
    /// </summary>
    public override Task RefreshAsync() => Task.CompletedTask;

    // ------------------------------------------------------------------
    // Network (TCP) settings
    // ------------------------------------------------------------------

    // The mode and fields are loaded even when the page is not opened, so the operator
    // knows the printer's current mode as soon as the TCP connection is established.
    private bool _networkFromPrinter;

    // Known only when the printer confirmed the real `^NS` state; null once the
    // connection is lost, so an unknown mode is never presented as DHCP or static.
    private bool? _networkIsDhcp;

    // TCP port known only from the printer's own answer; the configured one is used
    // when the answer exposes no port.
    private int? _networkPort;

    public bool IsNetworkConnection => Printer.IsNetworkConnection;

    private string _networkIp = string.Empty;
    /// <summary>
    /// RaiseNetworkTexts runs even when the value is unchanged, so validation and save availability
    /// are always re-announced.
    /// </summary>
    public string NetworkIp
    {
        get => _networkIp;
        set
        {
            this.RaiseAndSetIfChanged(ref _networkIp, value);
            RaiseNetworkTexts();
        }
    }

    private string _networkMask = string.Empty;
    public string NetworkMask
    {
        get => _networkMask;
        set
        {
            this.RaiseAndSetIfChanged(ref _networkMask, value);
            RaiseNetworkTexts();
        }
    }

    private string _networkGateway = string.Empty;
    public string NetworkGateway
    {
        get => _networkGateway;
        set
        {
            this.RaiseAndSetIfChanged(ref _networkGateway, value);
            RaiseNetworkTexts();
        }
    }

    /// <summary>
    /// Recomputed on every get. An empty string means the three addresses passed
    /// NetworkAddressRules.Validate.
    /// </summary>
    public string NetworkError => NetworkAddressRules.Validate(NetworkIp, NetworkMask, NetworkGateway);

    public bool HasNetworkError => NetworkError.Length > 0;

    /// <summary>
    /// Also depends on IsBusy, so InitNetwork re-raises it whenever IsBusy changes.
    /// </summary>
    public bool CanSaveNetwork => !HasNetworkError && !IsBusy;

    /// <summary>
    /// Three states: true means DHCP, false means static, and null means unknown.
    /// </summary>
    public string NetworkModeText =>
        _networkIsDhcp == true
            ? "Сейчас адрес выдаёт роутер (DHCP) — после перезагрузки роутера он может смениться"
            : _networkIsDhcp == false
                ? "Адрес закреплён в принтере (статичный IP)"
                : "Принтер не сообщил режим адреса";

    public bool IsNetworkDhcp => _networkIsDhcp == true;

    public bool IsNetworkStatic => _networkIsDhcp == false;

    /// <summary>
    /// Offers "Сохранить адрес" when already static and "Закрепить IP" otherwise.
    /// </summary>
    public string SaveNetworkText => _networkIsDhcp == false ? "Сохранить адрес" : "Закрепить IP";

    private string _networkStatus = string.Empty;
    public string NetworkStatus
    {
        get => _networkStatus;
        private set
        {
            this.RaiseAndSetIfChanged(ref _networkStatus, value);
            this.RaisePropertyChanged(nameof(HasNetworkStatus));
        }
    }

    public bool HasNetworkStatus => NetworkStatus.Length > 0;

    /// <summary>
    /// Assigned in InitNetwork, which the constructor calls.
    /// </summary>
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ReadNetworkCommand { get; private set; } = null!;
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> SaveNetworkCommand { get; private set; } = null!;
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> EnableDhcpCommand { get; private set; } = null!;

    private void InitNetwork()
    {
        ReadNetworkCommand = ReactiveCommand.CreateFromTask(ReadNetworkAsync);
        // Saving needs valid fields and an idle page. DHCP needs only an idle page, because
        // EnableDhcpAsync fills in defaults for invalid fields.
        SaveNetworkCommand = ReactiveCommand.CreateFromTask(SaveStaticNetworkAsync, this.WhenAnyValue(x => x.CanSaveNetwork));
        EnableDhcpCommand = ReactiveCommand.CreateFromTask(EnableDhcpAsync, this.WhenAnyValue(x => x.IsBusy, busy => !busy));

        this.WhenAnyValue(x => x.IsBusy).Subscribe(_ => this.RaisePropertyChanged(nameof(CanSaveNetwork)));
    }

    private void RaiseNetworkTexts()
    {
        this.RaisePropertyChanged(nameof(NetworkError));
        this.RaisePropertyChanged(nameof(HasNetworkError));
        this.RaisePropertyChanged(nameof(CanSaveNetwork));
    }

    private void RaiseNetworkMode()
    {
        this.RaisePropertyChanged(nameof(NetworkModeText));
        this.RaisePropertyChanged(nameof(IsNetworkDhcp));
        this.RaisePropertyChanged(nameof(IsNetworkStatic));
        this.RaisePropertyChanged(nameof(SaveNetworkText));
    }

    /// <summary>
    /// When the TCP link is gone, the `^NS` state is forgotten so the next configuration read may
    /// fill the fields again. The address fields themselves keep their text.
    /// </summary>
    protected override void OnConnectionChanged()
    {
        this.RaisePropertyChanged(nameof(IsNetworkConnection));
        if (!Printer.IsNetworkConnection)
        {
            _networkFromPrinter = false;
            _networkIsDhcp = null;
            NetworkStatus = string.Empty;
            RaiseNetworkMode();
        }
    }

    /// <summary>
    /// Shows addresses from the printer configuration unless `^NS` values were
    /// already shown for this connection.
    /// </summary>
    private void ApplyNetworkFromConfig(PrinterConfig config)
    {
        // `^NS` answers take priority over the general configuration for the whole connection.
        if (_networkFromPrinter || !Printer.IsNetworkConnection) return;

        // Falls back to the connected host. Mask and gateway keep their previous text when the
        // configuration has no valid IPv4 value.
        NetworkIp = NetworkAddressRules.IsIPv4(config.IpAddress) ? config.IpAddress.Trim() : Printer.NetworkHost;
        if (NetworkAddressRules.IsIPv4(config.SubnetMask)) NetworkMask = config.SubnetMask.Trim();
        if (NetworkAddressRules.IsIPv4(config.Gateway)) NetworkGateway = config.Gateway.Trim();
        if (config.Dhcp.Length > 0)
        {
            // Any non-empty text other than "Включён" is taken as static.
            _networkIsDhcp = config.Dhcp == "Включён";
            RaiseNetworkMode();
        }
    }

    private async Task ReadNetworkAsync()
    {
        // Does nothing on a non-TCP connection, without changing any status.
        if (!Printer.IsNetworkConnection) return;
        await RunAsync(ReadNetworkCoreAsync, "", "Ошибка чтения сетевых настроек");
    }

    /// <summary>
    /// Reads `^NS` so the DHCP/static state is known without the operator pressing
    /// «Прочитать». Best effort: errors only go to the log and never throw.
    /// </summary>
    public async Task LoadNetworkAsync()
    {
        // Calls the core directly instead of through RunAsync, so nothing changes the page status
        // from here.
        try
        {
            await ReadNetworkCoreAsync();
        }
        catch (Exception ex)
        {
            Printer.AddLog(LogDirection.Error, "Ошибка чтения сетевых настроек: " + ex.Message);
        }
    }

    private async Task ReadNetworkCoreAsync()
    {
        // An empty answer leaves the mode exactly as it was before the read.
        var settings = await QueryNetworkAsync();
        if (settings.IsEmpty)
        {
            // Only the address defaults are shown; the DHCP/static mode stays unknown,
            // so nothing is claimed about how the printer obtains its address.
            if (string.IsNullOrEmpty(NetworkIp)) NetworkIp = Printer.NetworkHost;
            NetworkStatus = "Принтер не сообщил сетевые настройки (^NS) — проверьте маску и шлюз вручную";
            return;
        }

        ShowNetwork(settings);
        NetworkStatus = string.Empty;
    }

    private async Task<NetworkSettings> QueryNetworkAsync()
    {
        // Uses 5000 where the configuration read uses 12000 for its 12 s wait.
        var raw = await Printer.QueryAsync(PrinterCommands.GetNetwork, false, 3, 5000, false);
        return ConfigParserService.ParseNetworkSettings(raw);
    }

    private void ShowNetwork(NetworkSettings settings)
    {
        // Marks the addresses as coming from `^NS`, so later configuration reads do not overwrite
        // them.
        _networkFromPrinter = true;
        _networkIsDhcp = settings.IsDhcp;
        _networkPort = settings.Port;
        // Assigned through the setters so that validation and CanSaveNetwork refresh.
        NetworkIp = settings.IpAddress;
        NetworkMask = settings.SubnetMask;
        NetworkGateway = settings.Gateway;
        RaiseNetworkMode();
    }

    /// <summary>
    /// Fixes the printer's address after confirmation. When the address stays the
    /// same, the mode is confirmed by reading `^NS` back shortly after the save.
    /// </summary>
    private async Task SaveStaticNetworkAsync()
    {
        // The trimmed values are what get sent. An invalid form returns silently, even though the
        // command is also disabled then.
        var ip = NetworkIp.Trim();
        var mask = NetworkMask.Trim();
        var gateway = NetworkGateway.Trim();
        if (NetworkError.Length > 0) return;

        var changesAddress = !string.Equals(ip, Printer.NetworkHost, StringComparison.OrdinalIgnoreCase);
        var message = $"Принтер перестанет брать адрес у роутера и всегда будет работать на {ip}.\n\n" +
                      $"Лучше выбрать адрес вне диапазона DHCP роутера (или зарезервировать его в роутере) — " +
                      $"иначе роутер может выдать этот же адрес другому устройству.";
        if (changesAddress)
            message += $"\n\nАдрес отличается от текущего ({Printer.NetworkHost}): связь прервётся, " +
                       $"подключитесь к принтеру заново по {ip}.";

        // Cancelling returns before anything is sent.
        if (!await Dialogs.ConfirmAsync("Статичный IP", message, "Закрепить")) return;

        await WriteNetworkAsync(dhcp: false, ip, mask, gateway, mayLoseConnection: changesAddress);
    }

    private async Task EnableDhcpAsync()
    {
        if (!await Dialogs.ConfirmAsync("Адрес от роутера (DHCP)",
                "Принтер снова будет получать IP от роутера. Адрес может смениться — тогда связь прервётся и принтер придётся найти заново.",
                "Включить DHCP")) return;

        var ip = NetworkAddressRules.IsIPv4(NetworkIp) ? NetworkIp.Trim() : Printer.NetworkHost;
        var mask = NetworkAddressRules.IsIPv4(NetworkMask) ? NetworkMask.Trim() : "255.255.255.0";
        var gateway = NetworkAddressRules.IsIPv4(NetworkGateway) ? NetworkGateway.Trim() : ip;
        await WriteNetworkAsync(dhcp: true, ip, mask, gateway, mayLoseConnection: true);
    }

    private async Task WriteNetworkAsync(bool dhcp, string ip, string mask, string gateway, bool mayLoseConnection)
    {
        await RunAsync(async () =>
        {
            // A port from `^NS` wins over the configured TCP port.
            var port = _networkPort ?? Printer.NetworkTcpPort;
            await Printer.SendAsync(PrinterCommands.SetNetwork(dhcp, ip, mask, gateway, port));

            // Always true for DHCP and for an address change, so the only read-back case is a
            // static save that keeps the same address.
            if (mayLoseConnection)
            {
                Printer.AddLog(LogDirection.Info, dhcp
                    ? "DHCP включён. Если адрес сменится, найдите принтер заново"
                    : $"Принтеру задан статичный IP {ip}. Подключитесь к нему по новому адресу");
                await Task.Delay(500);
                // The write is not read back after the disconnect; the operator must reconnect.
                Printer.Disconnect();
                return;
            }

            // Read the mode back: `^NS` answers the current state, so the displayed
            // mode is the printer's real answer, not the operator's intention.
            await Task.Delay(1500);
            NetworkSettings confirmed;
            // A failed query is treated like an empty answer, so it ends in the "not confirmed"
            // message instead of an error.
            try { confirmed = await QueryNetworkAsync(); } catch { confirmed = new NetworkSettings(); }

            if (!confirmed.IsEmpty) ShowNetwork(confirmed);

            // Success requires the printer to report static mode with exactly the IP that was
            // sent.
            if (!confirmed.IsEmpty && !confirmed.IsDhcp && confirmed.IpAddress == ip)
            {
                NetworkStatus = $"IP {ip} закреплён — перезагрузка роутера его не сбросит";
                Printer.AddLog(LogDirection.Info, NetworkStatus);
            }
            else
            {
                NetworkStatus = "Команда отправлена, но принтер не подтвердил настройки. " +
                                "Перезапустите принтер и нажмите «Прочитать»";
                Printer.AddLog(LogDirection.Error, NetworkStatus);
            }
        }, "", "Ошибка записи сетевых настроек");

        // When StatusText starts with the same words as the error text passed to RunAsync, it is
        // copied so the error also shows next to the network fields.
        if (StatusText.StartsWith("Ошибка записи", StringComparison.Ordinal)) NetworkStatus = StatusText;
    }

    /// <summary>
    /// The name comes from the calling property, for example "OffsetX". Every change, whatever the
    /// field, also refreshes the dimension, darkness and command texts.
    /// </summary>
    private void SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        this.RaisePropertyChanged(name!);
        this.RaisePropertyChanged(nameof(DimensionText));
        this.RaisePropertyChanged(nameof(DarknessText));
        this.RaisePropertyChanged(nameof(CommandPreview));
        // Only the size fields change the minimap, so only they rebuild it.
        if (name is nameof(LabelWidthMm) or nameof(LabelHeightMm) or nameof(GapMm)) RebuildPreview();
    }

    private void RebuildPreview()
    {
        // The label is scaled to fit the stage. The rounded pixel width then decides the bars
        // drawn inside it.
        PreviewScale = LabelPreview.GetScale(LabelWidthMm, LabelHeightMm, StageWidth, StageHeight);
        PreviewLabelWidth = Math.Round(LabelWidthMm * PreviewScale);
        PreviewLabelHeight = Math.Round(LabelHeightMm * PreviewScale);
        PreviewBars = LabelPreview.BuildBars(PreviewLabelWidth);
        this.RaisePropertyChanged(nameof(PreviewBars));
        this.RaisePropertyChanged(nameof(PreviewLabelWidth));
        this.RaisePropertyChanged(nameof(PreviewLabelHeight));
        this.RaisePropertyChanged(nameof(PreviewScale));
    }
}
