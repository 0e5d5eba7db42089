/*
 * Plain data holders for printer information: network settings, configuration, memory objects,
 * head dot tests and counters. PortInfo is the one with behaviour. Its display texts, IsRemote and
 * NetworkAddress are all derived from Kind and the address fields. It notifies when IsSelected
 * changes. SameDevice compares two search results by the key that fits their Kind. The other
 * classes only carry values, and their IsEmpty flags start true.
 */
using System.ComponentModel;

namespace WelbeFen.Models;

/// <summary>
/// Настройки сети принтера.
/// </summary>
public class NetworkSettings
{
    public string IpAddress { get; set; } = string.Empty;
    public string SubnetMask { get; set; } = string.Empty;
    public string Gateway { get; set; } = string.Empty;
    public bool IsDhcp { get; set; }
    /// <summary>
    /// Nullable, so a missing port stays distinct from 0.
    /// </summary>
    public int? Port { get; set; }

    /// <summary>Исходные данные, как вернул принтер.</summary>
    public string Raw { get; set; } = string.Empty;

    /// <summary>
    /// Not computed from the other properties; it stays true until some code assigns false.
    /// </summary>
    public bool IsEmpty { get; set; } = true;
}

/// <summary>
/// Принтер, видимый Windows: установленная очередь печати или найденный порт.
/// </summary>
public class PortInfo : INotifyPropertyChanged
{
    /// <summary>
    /// Used as the TcpPort default, and NetworkAddress omits the port when it equals this value.
    /// </summary>
    public const int DefaultNetworkPort = 9100;

    /// <summary>Имя очереди в Windows.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>IP-адрес принтера (только для Kind = Network).</summary>
    public string Host { get; init; } = string.Empty;

    /// <summary>TCP-порт принтера; по умолчанию 9100 (только для Kind = Network).</summary>
    public int TcpPort { get; init; } = DefaultNetworkPort;

    /// <summary>COM-порт (для Kind = Bluetooth).</summary>
    public string ComPort { get; init; } = string.Empty;

    /// <summary>Дополнительный текст: способ подключения, модель и т.п.</summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>Принтер подтверждён (ответил).</summary>
    public bool IsVerified { get; init; } = true;

    /// <summary>
    /// Kind selects every derived text below, plus IsRemote and the identity key used by
    /// SameDevice.
    /// </summary>
    public PortKind Kind { get; init; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Выбранный в списке принтер.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Assigning the same value again raises no PropertyChanged, so bound lists see only
            // real changes.
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new(nameof(IsSelected)));
        }
    }
    private bool _isSelected;

    /// <summary>
    /// Network and Bluetooth printers count as remote. USB, COM, LPT and driver queues do not.
    /// </summary>
    public bool IsRemote => Kind is PortKind.Network or PortKind.Bluetooth;

    /// <summary>
    /// Case by case, this gives the same keys as PortIcons.IconFor, with LPT sharing the COM icon.
    /// </summary>
    public string IconKey => Kind switch
    {
        PortKind.Usb => "IconUsb",
        PortKind.Serial or PortKind.Parallel => "IconCom",
        PortKind.Network => "IconWifi",
        PortKind.Bluetooth => "IconBluetooth",
        _ => "IconPrinter",
    };

    /// <summary>
    /// Matches PortIcons.TitleFor for every kind.
    /// </summary>
    public string KindName => Kind switch
    {
        PortKind.Usb => "USB",
        PortKind.Serial => "COM",
        PortKind.Parallel => "LPT",
        PortKind.Network => "Сеть",
        PortKind.Bluetooth => "Bluetooth",
        _ => "Драйвер",
    };

    public string KindLabel => Kind switch
    {
        PortKind.Usb => "USB-принтер GODEX",
        PortKind.Serial => "COM-порт",
        PortKind.Parallel => "LPT-порт",
        PortKind.Network => "Сетевой принтер (Ethernet / Wi-Fi)",
        PortKind.Bluetooth => "Bluetooth-принтер",
        _ => "Драйвер Windows",
    };

    public string Detail => Kind switch
    {
        PortKind.Serial => "COM-порт Windows",
        PortKind.Parallel => "LPT-порт Windows",
        PortKind.Network => Join($"{Host}:{TcpPort}", Description, IsVerified ? "" : "не подтверждён"),
        PortKind.Bluetooth => Join(ComPort + " · Bluetooth", Description, IsVerified ? "" : "не ответил"),
        PortKind.Usb => "GODEX EZPL через USB",
        _ => Name,
    };

    /// <summary>
    /// DisplayName and ToString both return Detail, so lists and bindings show the same text.
    /// </summary>
    public string DisplayName => Detail;

    /// <summary>Адрес сетевого принтера: IP, с портом, если он не стандартный.</summary>
    public string NetworkAddress => Kind == PortKind.Network
        ? TcpPort == DefaultNetworkPort ? Host : $"{Host}:{TcpPort}"
        : string.Empty;

    /// <summary>Один и тот же принтер в разных результатах поиска.</summary>
    public bool SameDevice(PortInfo other) => Kind == other.Kind && Kind switch
    {
        PortKind.Network => string.Equals(Host, other.Host, StringComparison.OrdinalIgnoreCase)
                            && TcpPort == other.TcpPort,
        PortKind.Bluetooth => string.Equals(ComPort, other.ComPort, StringComparison.OrdinalIgnoreCase),
        _ => string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase),
    };

    /// <summary>
    /// Null, empty and whitespace parts are dropped before joining, so empty slots leave no stray
    /// separators. For example, ("COM5 · Bluetooth", "", "") gives "COM5 · Bluetooth".
    /// </summary>
    private static string Join(params string[] parts)
        => string.Join(" · ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));

    public override string ToString() => Detail;
}

/// <summary>
/// Подробная конфигурация принтера.
/// </summary>
public class PrinterConfig
{
    public string Model { get; set; } = string.Empty;
    public string FirmwareVersion { get; set; } = string.Empty;
    public string BootVersion { get; set; } = string.Empty;
    public string SerialNumber { get; set; } = string.Empty;
    public string MacAddress { get; set; } = string.Empty;
    public string Dhcp { get; set; } = string.Empty;
    public string IpAddress { get; set; } = string.Empty;
    public string Gateway { get; set; } = string.Empty;
    public string SubnetMask { get; set; } = string.Empty;
    public string NetworkState { get; set; } = string.Empty;
    public string PortState { get; set; } = string.Empty;
    public string CardStatus { get; set; } = string.Empty;
    public string SerialPortSettings { get; set; } = string.Empty;
    public string Dram { get; set; } = string.Empty;
    public string ImageBufferSize { get; set; } = string.Empty;
    public string FreeMemory { get; set; } = string.Empty;
    /// <summary>
    /// Object counts default to 0, so an unfilled count looks the same as a printer holding none.
    /// </summary>
    public int FormsCount { get; set; }
    public int GraphicsCount { get; set; }
    public int FontsCount { get; set; }
    public int AsianFontsCount { get; set; }
    public int DatabasesCount { get; set; }
    public int ScalableFontsCount { get; set; }
    public string Speed { get; set; } = string.Empty;
    public string Darkness { get; set; } = string.Empty;
    public string ReferencePoint { get; set; } = string.Empty;
    public string LabelWidth { get; set; } = string.Empty;
    public string LabelLength { get; set; } = string.Empty;
    /// <summary>
    /// Gap is kept as a number in millimetres, while most other settings stay as text.
    /// </summary>
    public double GapMm { get; set; }
    public string StopPosition { get; set; } = string.Empty;
    public string PrintMode { get; set; } = string.Empty;
    public string SensorSetting { get; set; } = string.Empty;
    public string CodePage { get; set; } = string.Empty;
    /// <summary>
    /// Nullable offsets keep "no value" apart from an offset of 0.
    /// </summary>
    public int? OffsetX { get; set; }
    public int? OffsetY { get; set; }
    public int? PrintFieldOffset { get; set; }
    public string Options { get; set; } = string.Empty;

    /// <summary>Исходные данные, как вернул принтер.</summary>
    public string Raw { get; set; } = string.Empty;

    /// <summary>
    /// Like NetworkSettings.IsEmpty, this starts true and changes only when assigned.
    /// </summary>
    public bool IsEmpty { get; set; } = true;
}

/// <summary>
/// Объект, найденный в памяти принтера: шрифт, графика, формат или база данных.
/// </summary>
public class PrinterObjectItem
{
    public string Name { get; init; } = string.Empty;
    public string Size { get; init; } = string.Empty;
    public PrinterObjectKind Kind { get; init; }

    /// <summary>
    /// Any kind not listed, including future enum values, shows as "Прочее".
    /// </summary>
    public string KindName => Kind switch
    {
        PrinterObjectKind.Font => "Шрифт",
        PrinterObjectKind.AsianFont => "Азиатский шрифт",
        PrinterObjectKind.BitmapFont => "Растровый шрифт",
        PrinterObjectKind.ScalableFont => "TTF-шрифт",
        PrinterObjectKind.Graphic => "Графика",
        PrinterObjectKind.Format => "Формат маркировки",
        PrinterObjectKind.Database => "База данных",
        _ => "Прочее",
    };
}

/// <summary>
/// Результат проверки одной точки печатающей головки.
/// </summary>
public class DotTestResult
{
    public int Index { get; init; }
    public double Resistance { get; init; }
    public bool IsDead { get; init; }
    public bool IsWeak { get; init; }

    /// <summary>
    /// IsDead is checked first, so a dot flagged both dead and weak reads "Не печатает".
    /// </summary>
    public string Verdict => IsDead ? "Не печатает" : IsWeak ? "Ослаблена" : "Норма";
}

/// <summary>
/// Суммарный счётчик принтера: отрезы, этикетки, длина печати.
/// </summary>
public class PrinterMileage
{
    public int CutterCounter { get; set; }
    public int LabelCount { get; set; }
    public int PrintLengthMeters { get; set; }

    /// <summary>
    /// True only when all three counters are 0, so a printer whose counters really are zero also
    /// reads as empty.
    /// </summary>
    public bool IsEmpty => CutterCounter == 0 && LabelCount == 0 && PrintLengthMeters == 0;
}
