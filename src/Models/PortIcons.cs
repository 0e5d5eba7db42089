namespace WelbeFen.Models;

/// <summary>
/// Значки и короткие названия типов выходов принтера.
/// </summary>
public static class PortIcons
{
    /// <summary>
    /// Must stay in step with PortInfo.IconKey, which maps the same kinds to the same keys.
    /// </summary>
    public static string IconFor(PortKind kind) => kind switch
    {
        PortKind.Usb => "IconUsb",
        PortKind.Serial => "IconCom",
        PortKind.Parallel => "IconCom",   // отдельного значка LPT нет, берём COM
        PortKind.Network => "IconWifi",
        PortKind.Bluetooth => "IconBluetooth",
        _ => "IconPrinter",
    };

    /// <summary>
    /// Any kind not listed, including future ones, falls back to the driver title.
    /// </summary>
    public static string TitleFor(PortKind kind) => kind switch
    {
        PortKind.Usb => "USB",
        PortKind.Serial => "COM",
        PortKind.Parallel => "LPT",
        PortKind.Network => "Сеть",
        PortKind.Bluetooth => "Bluetooth",
        _ => "Драйвер",
    };
}
