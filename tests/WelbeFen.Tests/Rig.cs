using System.Net;
using System.Reactive.Linq;
using WelbeFen.Service;
using WelbeFen.Stubs;
using WelbeFen.ViewModels;

namespace WelbeFen.Tests;

/// <summary>
/// The program's shell as App joins it, with the stand-in printer on a free loopback port; the
/// printer is typed into the picker, checked and connected as a user does it.
/// </summary>
public sealed class Rig : IDisposable
{
    private Rig(StandInPrinter printer, MainWindowViewModel vm)
    {
        Printer = printer;
        Vm = vm;
    }

    public StandInPrinter Printer { get; }
    public MainWindowViewModel Vm { get; }
    public string Address => $"127.0.0.1:{Printer.Port}";

    public static async Task<Rig> StartAsync(bool connect = true)
    {
        TestApp.FreshConfigHome();
        var rig = new Rig(new StandInPrinter(IPAddress.Loopback, 0),
            new MainWindowViewModel(new PrinterConnectionService(), new DialogService()));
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
        // The refresh after a connect ends with the mileage.
        await TestApp.WaitUntil(() => Vm.IsConnected && Vm.PrinterPage.HasMileage);
    }

    /// <summary>Waits until the stand-in has received the command, count times in all.</summary>
    public Task Received(string command, int count = 1)
        => TestApp.WaitUntil(() => Printer.Received.Count(c => c == command) >= count);

    public void Dispose()
    {
        Vm.Printer.Disconnect();
        Printer.Dispose();
    }
}
