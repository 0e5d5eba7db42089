/*
 * Runs the app's wired, Bluetooth and discovery paths against the rig's printer. The tests cover
 * auto-connect at start, the picker's search, a remembered Bluetooth port, firmware download and
 * the GodexPrinter wrapper. One Rig after another is started with or without USB and with or
 * without a remembered port. Each test then checks what was chosen and what the printer received.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Reactive.Linq;
using System.Text;
using Avalonia.Headless.XUnit;
using WelbeFen.API;
using WelbeFen.Models;
using WelbeFen.Service;
using WelbeFen.Stubs;

namespace WelbeFen.Tests;

/// <summary>
/// Wired, Bluetooth and discovery jobs through libEzio64.so (LD_LIBRARY_PATH) and socat ptys.
/// </summary>
public class DriverTests
{
    [AvaloniaFact]
    public async Task AutoConnectTakesUsbThenRememberedPrinterElseSaysNotFound()
    {
        // First case: with USB present, USB is taken and the pty path is its name.
        using (var rig = await Rig.StartAsync(connect: false, usb: true))
        {
            await rig.Refreshed();
            Assert.Equal(PortKind.Usb, rig.Vm.SelectedPort.Kind);
            Assert.Equal(rig.PtyPath, Assert.Single(rig.Vm.Ports).Name);
            Assert.Equal("G530", rig.Vm.PrinterPage.PrinterName);
            Assert.Contains(rig.Vm.Printer.Log, e => e.Text == "Подключено: GODEX EZPL через USB (DLL: Ezio64 stand-in 1.0)");
        }

        // Second case: no USB but a remembered network port, so the app connects there.
        using (var rig = await Rig.StartAsync(connect: false, before: r => LastRemotePort.Save(
                   new PortInfo { Kind = PortKind.Network, Host = "127.0.0.1", TcpPort = r.Printer.Port })))
        {
            await rig.Refreshed();
            Assert.Equal((PortKind.Network, "GODEX G530"), (rig.Vm.SelectedPort.Kind, rig.Vm.SelectedPort.Name));
            Assert.Equal("IP " + rig.Address, rig.Vm.NetworkAddressText);
        }

        // Third case: neither, so the app reports that no printer was found.
        using (var rig = await Rig.StartAsync(connect: false))
        {
            Assert.False(rig.Vm.IsConnected);
            Assert.Equal(("Принтер не найден", "Принтер не найден"), (rig.Vm.ToastText, rig.Vm.LoadingText));
        }
    }

    [AvaloniaFact]
    public async Task SearchListsUsbAndNetworkPrintersThenConnectsUsb()
    {
        // «Поиск» scans every local subnet: only inside stubs/in-namespace.sh, where they are wf0/wf1.
        var names = NetworkInterface.GetAllNetworkInterfaces().Select(n => n.Name).ToHashSet();
        // SetEquals needs exactly these three interfaces, or the test fails with the given hint.
        Assert.True(names.SetEquals(new[] { "lo", "wf0", "wf1" }), "run the tests inside stubs/in-namespace.sh");

        using var rig = await Rig.StartAsync(connect: false, printer: new StandInPrinter(IPAddress.Parse("10.77.0.2"), 9100, 80));
        var vm = rig.Vm;
        Rig.UsbSetting(rig.PtyPath);
        vm.OpenPicker();
        // Waiting first for scanning to start keeps the second wait from passing before the scan
        // has begun.
        await TestApp.WaitUntil(() => vm.IsScanning);
        await TestApp.WaitUntil(() => !vm.IsScanning);

        Assert.Equal("Найдено принтеров: 2", vm.ToastText);
        // The USB port comes first and stays selected.
        Assert.Equal((PortKind.Usb, rig.PtyPath), (vm.Ports[0].Kind, vm.Ports[0].Name));
        PortInfo net = vm.Ports[1];
        Assert.Equal((PortKind.Network, "10.77.0.2", 9100, "GODEX G530", true), (net.Kind, net.Host, net.TcpPort, net.Name, net.IsVerified));
        Assert.Same(vm.Ports[0], vm.SelectedPort);

        await vm.ConfirmPickerCommand.Execute();
        await rig.Refreshed();
        Assert.Equal("Подключено: " + rig.PtyPath, vm.ToastText);
        Assert.False(vm.HasNetworkAddress);
        // A new search probes the wired ports through the same driver; the USB link stays open.
        await vm.ScanPortsCommand.Execute();
        await vm.Diagnostics.RunDotTestCommand.Execute();
        Assert.Equal(64, vm.Diagnostics.Dots.Count);

        await vm.DisconnectCommand.Execute();
        Assert.False(vm.IsConnected);
    }

    [AvaloniaFact]
    public async Task RememberedBluetoothPrinterIsProbedAndConnectedAtStart()
    {
        using var rig = await Rig.StartAsync(connect: false, before: r => LastRemotePort.Save(
            new PortInfo { Kind = PortKind.Bluetooth, ComPort = r.PtyPath }));
        await rig.Refreshed();
        PortInfo port = rig.Vm.SelectedPort;
        Assert.Equal((PortKind.Bluetooth, "GODEX G530", "S/N " + StandInPrinter.SerialNumber), (port.Kind, port.Name, port.Description));

        await rig.Vm.Calibration.ReadSensorsCommand.Execute();
        Assert.Contains("SEE-THROUGH", rig.Vm.Calibration.SensorReading);
    }

    [AvaloniaFact]
    public async Task FirmwareGoesOnlyThroughDriverAndDriverAnswers()
    {
        string firmware = Path.GetTempFileName();
        File.WriteAllText(firmware, "FW-IMAGE-1\r\n");
        using (var rig = await Rig.StartAsync(connect: false, usb: true))
        {
            await rig.Refreshed();
            PrinterConnectionService service = rig.Vm.Printer;
            Assert.Equal("Ezio64 stand-in 1.0", service.ProbeDriver());
            // Over USB the driver returns 1, and the file's text reaches the printer as a command
            // line.
            Assert.Equal(1, await service.DownloadFirmwareAsync(firmware));
            await rig.Received("FW-IMAGE-1");

            await service.SendAsync("~S,CHECK");
            Assert.Equal("00,00000", (await service.ReadRawAsync()).Trim());
        }

        using (var rig = await Rig.StartAsync())
        {
            // With a network connection the download returns 0 and logs an error instead.
            Assert.Equal(0, await rig.Vm.Printer.DownloadFirmwareAsync(firmware));
            await TestApp.WaitUntil(() => rig.Vm.Printer.Log.Any(e => e.Direction == LogDirection.Error && e.Text.StartsWith("Прошивку можно загрузить только по USB")));
        }
    }

    [AvaloniaFact]
    public async Task GodexPrinterOpensNetAndNumberedPortsSendsRawAndSetsBaudrate()
    {
        using var rig = await Rig.StartAsync(connect: false);
        var printer = new GodexPrinter();
        // SetBaudrate gives 0 on the network link but 1 after Open((PortType)0) with the pty set
        // as the USB port. Port type 1 fails to open.
        Assert.True(printer.OpenNet("127.0.0.1", rig.Printer.Port));
        printer.Send("~S,CHECK");
        Assert.Equal("00,00000", printer.Read().Trim());
        byte[] info = Encoding.ASCII.GetBytes("^XGET,PRINTINFO\r\n");
        printer.SendRaw(info, info.Length);
        Assert.Contains($"Label Count : {rig.Printer.Labels}", printer.Read());
        Assert.Equal(0, printer.SetBaudrate(9600));

        Rig.UsbSetting(rig.PtyPath);
        Assert.True(printer.Open((PortType)0));
        Assert.Equal(1, printer.SetBaudrate(9600));
        printer.Send("~S,CHECK");
        Assert.Equal("00,00000", printer.Read().Trim());
        Assert.False(printer.Open((PortType)1));
        printer.Close();
    }
}
