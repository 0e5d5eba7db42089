/*
 * Runs each diagnostics query and test against the rig's printer. It checks the page's parsed
 * results and, for commands that only act, the lines the printer received or its counters.
 */
using System.ComponentModel;
using System.Reactive.Linq;
using Avalonia.Headless.XUnit;

namespace WelbeFen.Tests;

public class DiagnosticsTests
{
    [AvaloniaFact]
    public async Task DiagnosticsQueriesAndTests()
    {
        using var rig = await Rig.StartAsync();
        var page = rig.Vm.Diagnostics;
        var raised = new List<string?>();
        ((INotifyPropertyChanged)page).PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        // Paused makes ~S,CHECK answer "20", which the page shows as a pause and not OK.
        rig.Printer.Handle("~S,PAUSE");
        await page.RunStatusCommand.Execute();
        Assert.Equal(("20", "Пауза", false), (page.StatusCode, page.StatusText, page.StatusIsOk));

        rig.Printer.Handle("^XSETCUT,DOCUTTING,1");
        await page.RunMileageCommand.Execute();
        // The cut counter starts at 120 and one DOCUTTING makes it 121.
        Assert.Equal(121, page.Mileage.CutterCounter);

        await page.RunCommunicationCommand.Execute();
        Assert.Matches(@"^Ответ за \d+ мс · G530 V1\.002$", page.Communication);
        Assert.Contains(nameof(page.HasCommunication), raised);

        await page.RunDotTestCommand.Execute();
        // The printer reports 64 dots: dots 17 and 50 read 0 (2 dead) and dot 42 reads 520 (1
        // weak).
        Assert.Equal((64, 2, 1), (page.Dots.Count, page.DeadDots, page.WeakDots));
        Assert.True(page.Dots[17].IsDead && page.Dots[42].IsWeak);
        Assert.Equal("Проверено 64 элемента: не печатают 2, ослаблены 1", page.DotSummary);

        await page.PrintHeadTestCommand.Execute();
        await rig.Received("~T");
        await page.RunBuzzerCommand.Execute();
        await rig.Received("^XSET,BUZZER,0");
        // The buzzer test must send 1 and then 0, in that order.
        Assert.Equal(new[] { "^XSET,BUZZER,1", "^XSET,BUZZER,0" }, rig.Printer.Received.Where(c => c.StartsWith("^XSET,BUZZER")));
        await page.RunCutterCommand.Execute();
        // One more cut: 121 → 122.
        await TestApp.WaitUntil(() => rig.Printer.Cuts == 122);
    }
}
