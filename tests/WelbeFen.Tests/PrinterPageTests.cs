using System.ComponentModel;
using System.Reactive;
using System.Reactive.Threading.Tasks;
using System.Reactive.Linq;
using Avalonia.Headless.XUnit;
using ReactiveUI;
using WelbeFen.Models;

namespace WelbeFen.Tests;

public class PrinterPageTests
{
    [AvaloniaFact]
    public async Task TilesSendTheirCommands()
    {
        using var rig = await Rig.StartAsync();
        var page = rig.Vm.PrinterPage;
        var printer = rig.Printer;
        async Task Press(string title)
        {
            // Execute starts the command only when awaited; Single fails the test on a missing or
            // repeated title.
            await ((ReactiveCommand<Unit, Unit>)page.Tiles.Single(t => t.Title == title).Command!).Execute();
            Assert.StartsWith(title + ": команда", page.StatusText);
        }

        await Press("Тестовая печать");
        await TestApp.WaitUntil(() => printer.Labels == 5401);
        await Press("Калибровка");
        await TestApp.WaitUntil(() => printer.Calibrated);
        await Press("Подача материала");
        await TestApp.WaitUntil(() => printer.PrintedMm == 135_066);
        await Press("Самопроверка/Получение IP-адреса");
        await Press("Тест печатающей головки");
        await Press("Тест звука");
        await Press("Тест отрезчика");
        await TestApp.WaitUntil(() => printer.Cuts == 121);
        printer.Handle("~S,PAUSE");
        await Press("Состояние");
        Assert.Equal(("20", "Пауза"), (page.StatusCode, page.PrinterStatusText));
        await Press("Очистить буфер");
        await rig.Received("~S,BUFCLR");
        // Filtering out all other traffic pins the exact order and count of just these commands,
        // with buzzer value 1 sent before 0.
        Assert.Equal(new[] { "~V", "~T", "^XSET,BUZZER,1", "^XSET,BUZZER,0", "~S,BUFCLR" },
            printer.Received.Where(c => c is "~V" or "~T" or "~S,BUFCLR" || c.StartsWith("^XSET,BUZZER")));

        await page.RefreshMileageCommand.Execute();
        // The mileage read back matches the counters waited on above; 135_066 mm shows as 135
        // whole metres.
        Assert.Equal((5401, 121, 135), (page.Mileage.LabelCount, page.Mileage.CutterCounter, page.Mileage.PrintLengthMeters));
    }

    [AvaloniaFact]
    public async Task RestartAndFactoryResetSendOnlyAfterConfirm()
    {
        using var rig = await Rig.StartAsync();
        var page = rig.Vm.PrinterPage;
        var dialogs = rig.Vm.Dialogs;
        rig.Printer.Handle("^S2");
        async Task Press(string title, bool accept)
        {
            ActionTile tile = page.Tiles.Single(t => t.Title == title);
            Assert.Equal(TileKind.Danger, tile.Kind);
            // ToTask subscribes at once, so the command runs and waits on its dialog while this
            // helper answers it; awaiting Execute directly would never reach Accept or Reject.
            Task run = ((ReactiveCommand<Unit, Unit>)tile.Command!).Execute().ToTask();
            await TestApp.WaitUntil(() => dialogs.IsOpen);
            if (accept) dialogs.Accept(); else dialogs.Reject();
            await run;
        }

        await Press("Перезапустить принтер", accept: false);
        await Press("Заводские настройки", accept: false);
        // A rejected dialog sends nothing: there is no restart, and the speed of 2 set above
        // stays.
        Assert.Equal((0, 2), (rig.Printer.Restarts, rig.Printer.Speed));

        await Press("Перезапустить принтер", accept: true);
        await TestApp.WaitUntil(() => rig.Printer.Restarts == 1);
        await Press("Заводские настройки", accept: true);
        // Factory reset restarts the printer too, making the count 2, and brings the speed back to
        // 4 from the 2 sent first.
        await TestApp.WaitUntil(() => rig.Printer.Restarts == 2);
        Assert.Equal(4, rig.Printer.Speed);
    }

    [AvaloniaFact]
    public async Task DumpModeAndCommandMode()
    {
        using var rig = await Rig.StartAsync();
        var page = rig.Vm.PrinterPage;
        var raised = new List<string?>();
        ((INotifyPropertyChanged)page).PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        await page.ToggleDumpCommand.Execute();
        await TestApp.WaitUntil(() => rig.Printer.DumpMode);
        Assert.Equal("Режим дампа включён", page.DumpModeTitle);
        // The title changes with the dump state and announces the change for bindings.
        Assert.Contains(nameof(page.DumpModeTitle), raised);
        await page.ToggleDumpCommand.Execute();
        await TestApp.WaitUntil(() => !rig.Printer.DumpMode);
        Assert.Equal("Режим дампа", page.DumpModeTitle);

        await page.ToggleCommandModeCommand.Execute();
        Assert.True(page.IsCommandMode);
        // Even with the surrounding spaces, the command still ends with darkness 14 on the
        // printer.
        page.CommandText = " ^H14 ";
        await page.SendCustomCommand.Execute();
        await TestApp.WaitUntil(() => rig.Printer.Darkness == 14);
        page.CommandText = "^XGET,PRINTINFO";
        await page.QueryCustomCommand.Execute();
        // A query's reply is checked in the connection log, as a Received entry.
        await TestApp.WaitUntil(() => rig.Vm.Printer.Log.Any(e => e.Direction == LogDirection.Received && e.Text.Contains("Label Count : 5400")));
    }
}
