/*
 * Sends a console command that gets an answer and one that gets none, then clears the log. Padded
 * input is trimmed before it is sent.
 */
using System.Reactive.Linq;
using Avalonia.Headless.XUnit;
using WelbeFen.Models;

namespace WelbeFen.Tests;

public class ConsoleTests
{
    [AvaloniaFact]
    public async Task SendShowsReplyInLogAndClearEmptiesIt()
    {
        using var rig = await Rig.StartAsync();
        var page = rig.Vm.Console;

        page.Input = "  ~S,CHECK ";
        await page.SendCommand.Execute();
        // Not paused and 0 jobs give "00" + "," + "00000".
        await TestApp.WaitUntil(() => page.Entries.Any(e => e.Direction == LogDirection.Received && e.Text == "00,00000"));
        Assert.Contains(page.Entries, e => e.Direction == LogDirection.Sent && e.Text == "~S,CHECK");
        Assert.Equal(("Ответ получен", ""), (page.StatusText, page.Input));
        // Received entries are written with the "<<" prefix in the text export.
        Assert.Contains("<< 00,00000", page.EntriesAsText());

        // The printer gives no answer to this command; the page reports it as sent and stays
        // connected.
        page.Input = "^XSET,BUZZER,0";
        await page.SendCommand.Execute();
        Assert.Equal("Команда отправлена", page.StatusText);
        Assert.True(rig.Vm.IsConnected);

        await page.ClearCommand.Execute();
        Assert.Empty(page.Entries);
    }
}
