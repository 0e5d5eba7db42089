/*
 * Opens the real main window headless and clicks each sidebar button, checking the page selected
 * and the view its content host shows. Then it checks that every icon and palette key the code
 * looks up exists among the application's resources.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using WelbeFen.Models;
using WelbeFen.ViewModels;
using WelbeFen.Views;

namespace WelbeFen.Tests;

public class StartTests
{
    [AvaloniaFact]
    public async Task MainWindowOpensAndSidebarShowsEveryPage()
    {
        TestApp.FreshConfigHome();
        MainWindow window = App.CreateMainWindow();
        var vm = (MainWindowViewModel)window.DataContext!;
        window.Show();
        // Nothing below is checked until the view model finishes loading.
        await TestApp.WaitUntil(() => !vm.IsLoading);
        // Before anything is read, the highlighted speed is the one Apply sends.
        Assert.Equal(vm.Settings.Speed, vm.Settings.Speeds.Single(o => o.IsSelected).Value);

        var navButtons = window.GetVisualDescendants().OfType<Button>()
            .Where(b => b.Classes.Contains("navItem")).ToList();
        // Five pages, in the order of the expected views below.
        Assert.Equal(5, navButtons.Count);

        var expected = new[] { typeof(PrinterView), typeof(DiagnosticsView), typeof(CalibrationView), typeof(SettingsView), typeof(ConsoleView) };
        for (int i = 0; i < navButtons.Count; i++)
        {
            navButtons[i].RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            // RunJobs flushes queued dispatcher work, so the switched page has been templated
            // before it is checked.
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            Assert.Same(vm.Nav[i].Page, vm.CurrentPage);
            Assert.True(vm.Nav[i].IsSelected);
            // The host is found by its content, and its presenter's child is the view picked for
            // that page.
            var host = window.GetVisualDescendants().OfType<ContentControl>().First(c => c.Content == vm.CurrentPage);
            Assert.IsType(expected[i], host.Presenter!.Child);
        }

        // Icons and palette brushes are looked up by key at run time; each one must be there.
        var keys = vm.Nav.Select(n => n.IconKey).Concat(vm.PrinterPage.Tiles.Select(t => t.IconKey))
            .Concat(Enum.GetValues<PortKind>().Select(PortIcons.IconFor));
        foreach (string key in keys)
            Assert.True(Avalonia.Application.Current!.TryFindResource(key, out var icon) && icon is Avalonia.Media.StreamGeometry, key);
        foreach (string key in new[] { "TextPrimary", "TextSecondary", "Blue", "Red", "Ok", "Yellow" })
            Assert.True(Avalonia.Application.Current!.TryFindResource(key, out var brush) && brush is Avalonia.Media.IBrush, key);
        window.Close();
    }
}
