namespace WelbeFen.Models;

/// <summary>Направление записи журнала обмена.</summary>
public enum LogDirection
{
    Info,
    Sent,
    Received,
    Error
}

/// <summary>Вид выхода, через который подключён принтер.</summary>
public enum PortKind
{
    Usb,
    Serial,
    Parallel,
    Network,
    Bluetooth
}

/// <summary>Вид плитки быстрых действий: обычная или опасная.</summary>
public enum TileKind
{
    Action,
    Danger
}

/// <summary>Тип объекта в памяти принтера.</summary>
public enum PrinterObjectKind
{
    Font,
    AsianFont,
    BitmapFont,
    ScalableFont,
    Graphic,
    Format,
    Database,
    Other
}

/// <summary>Метод печати: термотрансфер (^AT) или прямая термопечать (^AD).</summary>
public enum PrinterMode
{
    ThermalTransfer,
    DirectThermal
}

/// <summary>Тип маркировки: с зазором, с чёрной меткой или сплошная лента.</summary>
public enum LabelKind
{
    Gap,
    BlackMark,
    Continuous
}
