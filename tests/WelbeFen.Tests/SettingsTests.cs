using System.ComponentModel;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Headless.XUnit;
using ReactiveUI;
using WelbeFen.Models;

namespace WelbeFen.Tests;

public class SettingsTests
{
    [AvaloniaFact]
    public async Task ReadEditApplyAndReadBack()
    {
        using var rig = await Rig.StartAsync();
        var page = rig.Vm.Settings;
        var printer = rig.Printer;
        var raised = new List<string?>();
        ((INotifyPropertyChanged)page).PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        await page.ReadCommand.Execute();
        Assert.Equal((50.0, 30.0, 3.0, 10.0, 4), (page.LabelWidthMm, page.LabelHeightMm, page.GapMm, page.Darkness, page.Speed));
        Assert.Equal("G530 V1.002 · Датчик на просвет (see-through) · свободно 2048 KB FREE MEMORY", page.ReadSummary);
        Assert.Contains(nameof(page.ReadSummary), raised);
        Assert.True(page.Speeds.Single(o => o.IsSelected).Value is 4);
        // The preview has one command per line: mode, size and gap, width, darkness, speed. The
        // offset and stop position lines are absent until edited.
        Assert.Equal("^AT\n^Q30,3\n^W50\n^H10\n^S4", page.CommandPreview);

        page.LabelWidthMm = 60;
        page.Darkness = 12;
        // Options change the value through their own Command, as a click would.
        page.Speeds.Single(o => o.Value is 5).Command.Execute(null);
        page.PrinterModes.Single(o => o.Value is PrinterMode.DirectThermal).Command.Execute(null);
        page.LabelKinds.Single(o => o.Value is LabelKind.Continuous).Command.Execute(null);
        page.OffsetX = 8;
        page.OffsetY = -250;
        page.PrintFieldOffset = -4;
        page.StopPositionMm = 2.54;
        Assert.Equal("60 × 30 мм · непрерывный", page.DimensionText);
        // A continuous label sends a zero gap, OffsetY -250 is clamped to -100, and 2.54 mm rounds
        // to ^E2.5.
        Assert.Equal("^AD\n^Q30,0\n^W60\n^H12\n^S5\n~S,OFFSETX,8\n~S,OFFSETY,-100\n~Q-4\n^E2.5", page.CommandPreview);

        await page.ApplyCommand.Execute();
        Assert.Equal("Настройки применены", page.StatusText);
        await TestApp.WaitUntil(() => printer.StopMm == 2.5);
        Assert.Equal((60, 12, 5, 0, false), (printer.WidthMm, printer.Darkness, printer.Speed, printer.GapMm, printer.ThermalTransfer));
        Assert.Equal((8, -100, -4), (printer.OffsetX, printer.OffsetY, printer.FieldOffset));
        // After Apply the offset and stop lines leave the preview, while the printer keeps their
        // values.
        Assert.Equal("^AD\n^Q30,0\n^W60\n^H12\n^S5", page.CommandPreview);

        // The unapplied width of 35 is overwritten by the printer's 60 when reading.
        page.LabelWidthMm = 35;
        await page.ReadCommand.Execute();
        Assert.Equal((60.0, 0.0, 12.0, 5, 2.5), (page.LabelWidthMm, page.GapMm, page.Darkness, page.Speed, page.StopPositionMm));
        Assert.Equal((8, -100, -4), (page.OffsetX, page.OffsetY, page.PrintFieldOffset));
        Assert.True(page.OffsetFromPrinter);
        Assert.True(page.LabelKinds.Single(o => o.IsSelected).Value is LabelKind.Continuous);
        Assert.True(page.PrinterModes.Single(o => o.IsSelected).Value is PrinterMode.DirectThermal);
        Assert.Equal("60 × 30 мм · непрерывный", page.DimensionText);
    }

    [AvaloniaFact]
    public async Task NetworkCardPinsStaticAddressAndGoesBackToDhcp()
    {
        using var rig = await Rig.StartAsync();
        var page = rig.Vm.Settings;
        var dialogs = rig.Vm.Dialogs;
        Assert.True(page.IsNetworkConnection);
        Assert.Equal(("127.0.0.1", "255.255.255.0", "127.0.0.254"), (page.NetworkIp, page.NetworkMask, page.NetworkGateway));
        Assert.Equal("Закрепить IP", page.SaveNetworkText);

        page.NetworkMask = "255.0.255.0";
        Assert.Equal("Маска подсети указана неверно", page.NetworkError);
        // An invalid mask disables the save command as well as showing an error.
        Assert.False(((ICommand)page.SaveNetworkCommand).CanExecute(null));
        page.NetworkMask = "255.255.255.0";
        page.NetworkGateway = "127.0.1.1";
        Assert.Equal("Шлюз должен быть в той же подсети, что и IP-адрес", page.NetworkError);
        page.NetworkGateway = "127.0.0.254";
        Assert.True(((ICommand)page.SaveNetworkCommand).CanExecute(null));

        // ToTask starts the command so that the dialog it waits on can be answered here before
        // awaiting it.
        async Task Confirm(ReactiveCommand<Unit, Unit> command, bool accept)
        {
            Task run = command.Execute().ToTask();
            await TestApp.WaitUntil(() => dialogs.IsOpen);
            if (accept) dialogs.Accept(); else dialogs.Reject();
            await run;
        }

        await Confirm(page.SaveNetworkCommand, accept: false);
        Assert.True(rig.Printer.Dhcp);
        await Confirm(page.SaveNetworkCommand, accept: true);
        Assert.False(rig.Printer.Dhcp);
        Assert.True(page.IsNetworkStatic);
        Assert.StartsWith("IP 127.0.0.1 закреплён", page.NetworkStatus);

        // The printer is given a gateway equal to its IP; the read shows it as is, even though the
        // rules reject that pair.
        rig.Printer.Handle("^NSP,127.0.0.1,255.255.255.0,127.0.0.1,,,,,9100");
        await page.ReadNetworkCommand.Execute();
        Assert.Equal("127.0.0.1", page.NetworkGateway);

        await Confirm(page.EnableDhcpCommand, accept: true);
        await TestApp.WaitUntil(() => rig.Printer.Dhcp);
        // Switching to DHCP drops the connection and hides the network card with it.
        Assert.False(rig.Vm.IsConnected);
        Assert.False(page.IsNetworkConnection);
    }
}
