/*
 * Scales a fixed 1000×820 design layout to fit the screen's working area and sizes the window to
 * match. It also passes dialog button clicks and port presses on to the view model. The
 * constructor fits to the primary screen, then refits and recenters on the screen holding the
 * window once it opens.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform;
using WelbeFen.ViewModels;
using WelbeFen.Models;

namespace WelbeFen.Views;

public partial class MainWindow : Window
{
    private const double DesignWidth = 1000;
    private const double DesignHeight = 820;
    private const double MinScale = 0.8;       // не уменьшаем меньше — иначе текст становится нечитаем
    private const double ScreenFill = 0.97;    // доля рабочей области, которую занимает окно
    private const double TitleBarHeight = 32;  // высота системного заголовка окна (DIP)

    private double _scale = 1.0;

    public MainWindow()
    {
        InitializeComponent();

        FitToScreen(Screens.Primary, recenter: false);
        Opened += (_, _) => FitToScreen(Screens.ScreenFromWindow(this), recenter: true);
    }

    /// <summary>
    /// Подгоняет масштаб и размер окна под рабочую область экрана (DIP — независимо от DPI).
    /// </summary>
    private void FitToScreen(Screen? screen, bool recenter)
    {
        if (screen is null) return;

        var wa = screen.WorkingArea;       // физ. пиксели
        var s = screen.Scaling;            // реальный DPI-фактор экрана

        var workWDip = wa.Width / s;
        var workHDip = wa.Height / s - TitleBarHeight; // вычитаем заголовок окна

        // Example: a 1920×1040 area at scaling 1.5 gives 1280×661.3 DIP, so the scale is min(1.24,
        // 0.78) = 0.78, which is clamped to 0.8 and gives an 800×656 window.
        var scale = Math.Min(workWDip * ScreenFill / DesignWidth,
                             workHDip * ScreenFill / DesignHeight);
        scale = Math.Clamp(scale, MinScale, 1.0);

        // A null transform forces the first call through even though _scale starts at 1.0.
        if (Math.Abs(scale - _scale) < 0.001 && ScaleHost.LayoutTransform is not null) return;

        _scale = scale;
        ScaleHost.LayoutTransform = new Avalonia.Media.ScaleTransform(scale, scale);

        Width = Math.Round(DesignWidth * scale);
        Height = Math.Round(DesignHeight * scale);

        if (recenter)
        {
            // Sizes in DIP are multiplied by the scaling to get physical pixels, and the title bar
            // is included in the height.
            var x = wa.X + (wa.Width - Width * s) / 2;
            var y = wa.Y + (wa.Height - (Height + TitleBarHeight) * s) / 2;
            // Max keeps the top-left corner inside the working area when the window is larger than
            // it.
            Position = new PixelPoint((int)Math.Max(wa.X, x), (int)Math.Max(wa.Y, y));
        }
    }

    // --- Диалог: подтверждение действия ---
    private void OnDialogAccept(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        (DataContext as MainWindowViewModel)?.Dialogs.Accept();
    }

    private void OnDialogReject(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        (DataContext as MainWindowViewModel)?.Dialogs.Reject();
    }

    // --- Выбор принтера в список ---
    private void OnPortPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only presses on controls bound to a PortInfo select a port.
        if (DataContext is MainWindowViewModel vm && sender is Control { DataContext: PortInfo port })
            vm.SelectPort(port);
    }
}
