using System.Diagnostics;
using System.Net;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using WelbeFen.Service;
using WelbeFen.Stubs;
using WelbeFen.ViewModels;

namespace WelbeFen.Tests;

/// <summary>
/// The program's shell as App joins it, with the stand-in printer on a free loopback port and a
/// pty bridged to it by socat; the pty is the USB printer that libEzio64.so lists when usb is set.
/// Connecting types the printer's address into the picker, checks it and connects, as a user does.
/// </summary>
public sealed class Rig : IDisposable
{
    private readonly Process _socat;

    private Rig(StandInPrinter printer)
    {
        Printer = printer;
        PtyPath = Path.Combine(Directory.CreateTempSubdirectory("welbefen-pty-").FullName, "tty");
        _socat = Process.Start("socat", $"PTY,link={PtyPath},raw,echo=0 TCP:{printer.Host}:{printer.Port}")!;
    }

    public StandInPrinter Printer { get; }
    public MainWindowViewModel Vm { get; private set; } = null!;
    /// <summary>The pty bridged to the stand-in printer: a USB or Bluetooth device here.</summary>
    public string PtyPath { get; }
    public string Address => $"127.0.0.1:{Printer.Port}";

    public static async Task<Rig> StartAsync(bool connect = true, bool usb = false, Action<Rig>? before = null,
        StandInPrinter? printer = null)
    {
        TestApp.FreshConfigHome();
        var rig = new Rig(printer ?? new StandInPrinter(IPAddress.Loopback, 0));
        await TestApp.WaitUntil(() => File.Exists(rig.PtyPath));
        UsbSetting(usb ? rig.PtyPath : null);
        before?.Invoke(rig);
        rig.Vm = new MainWindowViewModel(new PrinterConnectionService(), new DialogService());
        await TestApp.WaitUntil(() => !rig.Vm.IsLoading);
        if (connect)
            await rig.ConnectAsync();
        return rig;
    }

    public async Task ConnectAsync()
    {
        Vm.ManualHost = Address;
        await Vm.AddNetworkPrinterCommand.Execute();
        await Vm.ConfirmPickerCommand.Execute();
        await Refreshed();
    }

    /// <summary>The refresh after a connect ends with the mileage.</summary>
    public Task Refreshed() => TestApp.WaitUntil(() => Vm.IsConnected && Vm.PrinterPage.HasMileage);

    /// <summary>Waits until the stand-in has received the command, count times in all.</summary>
    public Task Received(string command, int count = 1)
        => TestApp.WaitUntil(() => Printer.Received.Count(c => c == command) >= count);

    public void Dispose()
    {
        Vm?.Printer.Disconnect();
        if (!_socat.HasExited)
            _socat.Kill();
        _socat.WaitForExit();
        Printer.Dispose();
        UsbSetting(null);
    }

    /// <summary>
    /// Sets EZIO64_USB, the driver's list of USB printers, in the native environment that
    /// libEzio64.so reads (.NET keeps its own copy of the environment).
    /// </summary>
    public static void UsbSetting(string? paths)
    {
        if (paths is null)
            unsetenv("EZIO64_USB");
        else
            setenv("EZIO64_USB", paths, 1);
    }

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    [DllImport("libc")]
    private static extern int unsetenv(string name);
}
