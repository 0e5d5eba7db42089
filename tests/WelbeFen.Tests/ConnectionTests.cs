/*
 * Tests adding network printers by hand, connecting, disconnecting and refreshing. Each test
 * starts a Rig, connected or not, and checks the view model's toasts, port list and shell texts.
 * It also calls Handle on the rig's printer directly to change the state the app reads next.
 */
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Linq;
using Avalonia.Headless.XUnit;
using WelbeFen.Models;
using WelbeFen.Service;
using WelbeFen.Stubs;

namespace WelbeFen.Tests;

public class ConnectionTests
{
    [AvaloniaFact]
    public async Task CheckListsAnsweringPrinterAndTellsBadAddresses()
    {
        using var rig = await Rig.StartAsync(connect: false);
        var vm = rig.Vm;

        // A space instead of a colon is rejected, and so is port 70000, which is above 65535.
        // Neither adds a port.
        vm.ManualHost = "127.0.0.1 9100";
        await vm.AddNetworkPrinterCommand.Execute();
        Assert.Equal("Введите IP-адрес принтера, например 192.168.1.50", vm.ToastText);
        vm.ManualHost = "127.0.0.1:70000";
        await vm.AddNetworkPrinterCommand.Execute();
        Assert.Equal("Введите IP-адрес принтера, например 192.168.1.50", vm.ToastText);
        Assert.Empty(vm.Ports);

        string silent = rig.Address;
        // After Dispose nothing listens at the address any more, so the connection is refused and
        // the toast says it does not answer.
        rig.Printer.Dispose();
        vm.ManualHost = silent;
        await vm.AddNetworkPrinterCommand.Execute();
        Assert.Equal($"{silent} не отвечает", vm.ToastText);

        // This listener never accepts or writes. The OS still completes the TCP connection from
        // its backlog, so the host is reachable but never answers like a printer. It is still
        // listed, but as unverified.
        var mute = new TcpListener(IPAddress.Loopback, 0);
        mute.Start();
        string muteAddress = $"127.0.0.1:{((IPEndPoint)mute.LocalEndpoint).Port}";
        vm.ManualHost = muteAddress;
        await vm.AddNetworkPrinterCommand.Execute();
        mute.Stop();
        Assert.Equal($"{muteAddress} доступен, но не ответил как принтер GODEX", vm.ToastText);
        Assert.False(Assert.Single(vm.Ports).IsVerified);

        using var printer = new StandInPrinter(IPAddress.Loopback, 0);
        vm.ManualHost = $"localhost:{printer.Port}";
        await vm.AddNetworkPrinterCommand.Execute();
        // The verified printer is placed at index 0, ahead of the unverified entry, and it becomes
        // the selection. Its name is "GODEX" followed by the model G530.
        Assert.Equal(2, vm.Ports.Count);
        PortInfo found = vm.Ports[0];
        Assert.True(found.IsVerified);
        Assert.Equal(("GODEX G530", "localhost", printer.Port), (found.Name, found.Host, found.TcpPort));
        Assert.Same(found, vm.SelectedPort);
        Assert.Equal("Найден: GODEX G530", vm.ToastText);
        // A successful add empties the entry box.
        Assert.Equal(string.Empty, vm.ManualHost);
    }

    [AvaloniaFact]
    public async Task ConnectRemembersPrinterAndDisconnectClearsShell()
    {
        using var rig = await Rig.StartAsync();
        var vm = rig.Vm;
        Assert.True(vm.IsConnected);
        Assert.Equal("Подключено", vm.ConnectionLabel);
        // Connecting saves the printer's port, which LastRemotePort.Load reads back.
        Assert.Equal(rig.Printer.Port, LastRemotePort.Load()!.TcpPort);

        await vm.DisconnectCommand.Execute();
        await TestApp.WaitUntil(() => vm.PrinterName.Length == 0);
        Assert.False(vm.IsConnected);
        Assert.Equal("Принтер не подключён", vm.ChipText);
        Assert.Equal("Отключено", vm.ToastText);
        Assert.False(vm.PrinterPage.HasMileage);
        // After disconnect the printer page shows "—" for every setting and no mileage.
        Assert.Equal(("—", "—", "—", "—"), (vm.PrinterPage.SpeedText, vm.PrinterPage.DarkText, vm.PrinterPage.LabelSizeText, vm.PrinterPage.SensorText));
    }

    [AvaloniaFact]
    public async Task FailedConnectReopensPicker()
    {
        using var rig = await Rig.StartAsync(connect: false);
        var vm = rig.Vm;
        vm.ManualHost = rig.Address;
        await vm.AddNetworkPrinterCommand.Execute();
        // The port is added while the printer is up, and the printer is then disposed, so only
        // ConfirmPicker fails. The failure leaves the picker open.
        rig.Printer.Dispose();

        await vm.ConfirmPickerCommand.Execute();
        Assert.False(vm.IsConnected);
        Assert.True(vm.IsPickerOpen);
        Assert.Equal("Не удалось подключиться — причина в консоли", vm.ToastText);
    }

    [AvaloniaFact]
    public async Task RefreshFillsShellAndPrinterPage()
    {
        using var rig = await Rig.StartAsync();
        var vm = rig.Vm;
        var page = vm.PrinterPage;

        Assert.Equal("Готов к работе", vm.ChipText);
        Assert.True(vm.StatusIsOk);
        Assert.Equal(("G530", "G530 V1.002", StandInPrinter.SerialNumber), (vm.PrinterName, vm.DeviceSummary, vm.PrinterSerial));
        Assert.Equal("IP " + rig.Address, vm.NetworkAddressText);
        // These follow the printer's defaults: speed 4, darkness 10, 50 × 30 mm label and sensor 1
        // (see-through).
        Assert.Equal(("4 ips", "10", "50 мм × 30 мм", "Датчик на просвет"), (page.SpeedText, page.DarkText, page.LabelSizeText, page.SensorText));
        Assert.True(page.HasPreview);
        Assert.Equal("50 × 30 мм · зазор 3 мм", page.MediaSummary);
        Assert.Equal(80, page.PreviewBars.Count);
        // 135_000 mm printed divided by 1000 gives 135 m.
        Assert.Equal((5400, 120, 135), (page.Mileage.LabelCount, page.Mileage.CutterCounter, page.Mileage.PrintLengthMeters));
        Assert.Equal(5400, vm.Diagnostics.Mileage.LabelCount);
        Assert.Equal("127.0.0.1", vm.Settings.NetworkIp);
        Assert.True(vm.Settings.IsNetworkDhcp);

        // «Обновить данные» reads the printer again.
        var raised = new List<string?>();
        ((INotifyPropertyChanged)vm).PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        // Speed 3 and a pause are set on the printer behind the app's back. Only ShellRefresh
        // makes them visible.
        rig.Printer.Handle("^S3");
        rig.Printer.Handle("~S,PAUSE");
        await page.ShellRefreshCommand!.Execute();
        Assert.Equal("3 ips", page.SpeedText);
        Assert.Equal("Пауза", vm.ChipText);
        Assert.False(vm.StatusIsOk);
        Assert.Contains(nameof(vm.HasStatus), raised);
    }
}
