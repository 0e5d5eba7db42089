/*
 * Drives the calibration page against the rig's printer. It reads the sensors before and after
 * choosing the reflective sensor. It then goes through clearing, auto, see-through and
 * auto-sensing calibration, feeds one label and cancels a pause that was set directly on the
 * printer.
 */
using System.Reactive.Linq;
using Avalonia.Headless.XUnit;

namespace WelbeFen.Tests;

public class CalibrationTests
{
    [AvaloniaFact]
    public async Task SensorsAreChosenCalibratedAndRead()
    {
        using var rig = await Rig.StartAsync();
        var page = rig.Vm.Calibration;
        var printer = rig.Printer;

        await page.ReadSensorsCommand.Execute();
        // Defaults are sensor 1 and uncalibrated, so the reading joins "SEE-THROUGH" and "NOT
        // CALIBRATED" with CR LF.
        Assert.Contains("SEE-THROUGH\r\nNOT CALIBRATED", page.SensorReading);
        Assert.Equal("Показания получены", page.StatusText);

        await page.ReflectiveCommand.Execute();
        // Printer-side effects are polled with WaitUntil rather than checked at once after the
        // command.
        await TestApp.WaitUntil(() => printer.Sensor == 0 && printer.Calibrated);
        Assert.Equal("^G0", page.ActiveSensor);
        await page.ReadSensorsCommand.Execute();
        Assert.Contains("REFLECTIVE\r\nMARK LEVEL", page.SensorReading);

        await page.ClearCalibrationCommand.Execute();
        await TestApp.WaitUntil(() => !printer.Calibrated);
        await page.AutoSensorCommand.Execute();
        await TestApp.WaitUntil(() => printer.Sensor == 2 && printer.Calibrated);
        await page.SeeThroughCommand.Execute();
        await TestApp.WaitUntil(() => printer.Sensor == 1);
        await page.ClearCalibrationCommand.Execute();
        await TestApp.WaitUntil(() => !printer.Calibrated);
        await page.AutoSensingCommand.Execute();
        await TestApp.WaitUntil(() => printer.Calibrated);

        await page.FeedCommand.Execute();
        // One feed adds LengthMm + GapMm: 135_000 + 30 + 3 = 135_033.
        await TestApp.WaitUntil(() => printer.PrintedMm == 135_033);
        // Handle is called directly on the printer, bypassing the app's connection, so the page
        // only learns of the pause from the printer.
        printer.Handle("~S,PAUSE");
        await page.CancelCommand.Execute();
        await TestApp.WaitUntil(() => !printer.Paused);
        Assert.Equal("Ошибка сброшена", page.StatusText);
    }
}
