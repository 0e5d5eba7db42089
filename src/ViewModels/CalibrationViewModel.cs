/*
 * Exposes printer sensor calibration as bindable commands. Each command hands a printer step to
 * the inherited RunAsync together with a result message. The sensor-selection commands go through
 * ApplySensorAsync, which follows the selection with an auto-sensing run. SensorReading and
 * ActiveSensor are the only state held here: ReadSensorsAsync and ApplySensorAsync fill them, and
 * OnConnectionChanged empties both so nothing from an earlier link stays on screen. RefreshAsync
 * does no work, so values appear only after a command runs.
 */
using WelbeFen.Service;
using ReactiveUI;
using System.Threading.Tasks;

namespace WelbeFen.ViewModels;

/// <summary>
/// Калибровка датчиков ~S,SENSOR, ^G1 ^G0 ^G2, сброс ~S,CSENSOR, ~S,FEED, ~S,CANCEL.
/// </summary>
public class CalibrationViewModel : SectionViewModel
{
    // Показания датчиков и активный датчик — важное состояние настройки.
    private string _sensorReading = string.Empty;
    /// <summary>
    /// Holds the raw command string of the last applied sensor, not its label; empty means no
    /// sensor has been chosen on this link.
    /// </summary>
    private string _activeSensor = string.Empty;

    public CalibrationViewModel(PrinterConnectionService printer, DialogService dialogs)
        : base(printer, dialogs)
    {
        PageTitle = "Калибровка";
        PageSubtitle = "Датчики материала и позиционирование маркировки";

        // Auto-sensing, clear, feed and cancel each send one command. The three sensor commands
        // below share ApplySensorAsync so that every selection is followed by a calibration.
        AutoSensingCommand = ReactiveCommand.CreateFromTask(() => RunAsync(
            () => Printer.SendAsync(PrinterCommands.AutoSensing),
            "Принтер измерил материал и запомнил зазор", ""));
        ReflectiveCommand = ReactiveCommand.CreateFromTask(() => ApplySensorAsync(PrinterCommands.ReflectiveSensor, "Датчик на отражение"));
        SeeThroughCommand = ReactiveCommand.CreateFromTask(() => ApplySensorAsync(PrinterCommands.SeeThroughSensor, "Датчик на просвет"));
        AutoSensorCommand = ReactiveCommand.CreateFromTask(() => ApplySensorAsync(PrinterCommands.AutoSensor, "Датчик режим-авто"));
        ClearCalibrationCommand = ReactiveCommand.CreateFromTask(() => RunAsync(
            () => Printer.SendAsync(PrinterCommands.ClearSensorCalibration), "Калибровка датчиков сброшена", ""));
        ReadSensorsCommand = ReactiveCommand.CreateFromTask(ReadSensorsAsync);
        FeedCommand = ReactiveCommand.CreateFromTask(() => RunAsync(
            () => Printer.SendAsync(PrinterCommands.Feed), "Подача материала выполнена", ""));
        CancelCommand = ReactiveCommand.CreateFromTask(() => RunAsync(
            () => Printer.SendAsync(PrinterCommands.CancelError), "Ошибка сброшена", ""));
    }

    /// <summary>Показания датчиков, полученные по ^XGET,SENSORSTATUS.</summary>
    public string SensorReading
    {
        get => _sensorReading;
        private set
        {
            this.RaiseAndSetIfChanged(ref _sensorReading, value);
            // HasSensorReading is computed from SensorReading, so its change has to be announced
            // here or bindings to it would stay stale.
            this.RaisePropertyChanged(nameof(HasSensorReading));
        }
    }

    public bool HasSensorReading => SensorReading.Length > 0;

    /// <summary>Датчик, выбранный последней командой ^G0/^G1/^G2.</summary>
    public string ActiveSensor
    {
        get => _activeSensor;
        private set => this.RaiseAndSetIfChanged(ref _activeSensor, value);
    }

    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> AutoSensingCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ReflectiveCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> SeeThroughCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> AutoSensorCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ClearCalibrationCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ReadSensorsCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> FeedCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> CancelCommand { get; }

    /// <summary>
    /// Задать датчик и сразу калибровать его: без калибровки датчик выбран, но зазор
    /// не измерен.
    /// </summary>
    private async Task ApplySensorAsync(string command, string label)
    {
        await RunAsync(async () =>
        {
            await Printer.SendAsync(command);
            // The 300 ms pause comes between choosing the sensor and starting auto-sensing, so the
            // two commands are not sent back to back.
            await Task.Delay(300);
            await Printer.SendAsync(PrinterCommands.AutoSensing);
            // Only a printer still on the link has taken the sensor choice.
            if (Printer.IsConnected) ActiveSensor = command;
        }, $"{label}: датчик задан и откалиброван", "");
    }

    /// <summary>
    /// Опрашивает показания датчиков командой ^XGET,SENSORSTATUS.
    /// </summary>
    private async Task ReadSensorsAsync()
    {
        await RunAsync(async () =>
        {
            string response = await Printer.QueryAsync(PrinterCommands.GetSensorStatus, false, 3, 12000, true);
            // A null or whitespace-only reply becomes an empty string, which makes
            // HasSensorReading false and selects the second status text below.
            SensorReading = string.IsNullOrWhiteSpace(response) ? string.Empty : response.Trim();
            StatusText = HasSensorReading
                ? "Показания получены"
                : "Принтер не вернул показания датчиков";
        }, "", "Ошибка чтения датчиков");
    }

    public override Task RefreshAsync() => Task.CompletedTask;

    protected override void OnConnectionChanged()
    {
        // A new or lost connection invalidates both values, so they are cleared rather than shown
        // for a printer that may be a different one.
        SensorReading = string.Empty;
        ActiveSensor = string.Empty;
    }
}
