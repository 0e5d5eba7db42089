/*
 * Sets up the Avalonia application. Under a classic desktop lifetime it creates the main window,
 * whose view model gets a new printer connection service and a new dialog service.
 * CreateMainWindow is public and static, so the same window can be built without an App instance.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using WelbeFen.Service;
using WelbeFen.ViewModels;
using WelbeFen.Views;

namespace WelbeFen;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Under any other lifetime no main window is assigned.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = CreateMainWindow();
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Главное окно с сервисом подключения, диалогами и моделью оболочки.</summary>
    public static MainWindow CreateMainWindow()
        => new() { DataContext = new MainWindowViewModel(new PrinterConnectionService(), new DialogService()) };
}
