using System;
using System.Globalization;

namespace WelbeFen.Service;

/// <summary>
/// Command strings sent to the label printer.
/// </summary>
public static class PrinterCommands
{
    public const string GetConfig = "^XGET,CONFIG";
    public const string GetVersion = "~B";
    public const string GetPrintInfo = "^XGET,PRINTINFO";
    public const string GetDotResistance = "^XGET,TPHRESISTANCE";
    public const string GetSensorStatus = "^XGET,SENSORSTATUS";
    public const string EnableImmediateResponse = "^XSET,IMMEDIATE,1";

    // Section HOST
    public const string GetStatus = "~S,CHECK";
    public const string GetStatusWithQueue = "~S,STATUS";
    /// <summary>Self test ("~V").</summary>
    public const string SelfTest = "~V";
    /// <summary>Print-head test ("~T").</summary>
    public const string PrintHeadTest = "~T";
    /// <summary>A small test label with a text field and a barcode.</summary>
    public const string TestLabel = "^P1\r\n^L\r\nAB,20,10,1,1,0,0,CYLAVIO\r\nBQ,20,45,2,2,30,0,0,12345678\r\nE";

    /// <summary>Human-readable one-liner for <see cref="TestLabel"/> — the raw
    /// string is a multi-line blob, awkward to eyeball in the UI log.</summary>
    public const string TestLabelSummary = "^P1 ^L AB…CYLAVIO BQ…12345678 E";
    /// <summary>Automatic sensing ("~S,SENSOR").</summary>
    public const string AutoSensing = "~S,SENSOR";
    /// <summary>Clears stored sensor calibration ("~S,CSENSOR").</summary>
    public const string ClearSensorCalibration = "~S,CSENSOR";
    /// <summary>"^G0" — reflective sensor.</summary>
    public const string ReflectiveSensor = "^G0";
    /// <summary>"^G1" — see-through sensor.</summary>
    public const string SeeThroughSensor = "^G1";
    /// <summary>"^G2" — automatic sensor.</summary>
    public const string AutoSensor = "^G2";
    public const string Feed = "~S,FEED";
    public const string Pause = "~S,PAUSE";
    public const string CancelError = "~S,CANCEL";
    public const string ClearBuffer = "~S,BUFCLR";
    public const string CutOnce = "^XSETCUT,DOCUTTING,1";
    public const string EnableBuzzer = "^XSET,BUZZER,1";
    public const string DisableBuzzer = "^XSET,BUZZER,0";
    public const string MemoryDirectory = "~MDIR";
    public const string MemoryInfo = "~X1";
    public const string ResetPrinter = "~Z";
    public const string FactoryReset = "^Z";
    public const string EnterDumpMode = "~S,DUMP";
    public const string ActivatePort = "^XSET,PORTACTIVE,1,1,1,1,1";
    public const string GetNetwork = "^NS";

    // ^NS{D|P},{IP},{Mask},{GW},,,,,{port}
    public static string SetNetwork(bool dhcp, string ip, string mask, string gateway, int port)
        => $"^NS{(dhcp ? "D" : "P")},{ip},{mask},{gateway},,,,,{port}";

    /// <summary>
    /// Appends the value to the prefix verbatim, formatted with invariant culture so that decimals
    /// use a dot whatever the UI locale; no range check is applied here.
    /// </summary>
    public static string Set(string prefix, object value)
        => prefix + Convert.ToString(value, CultureInfo.InvariantCulture);

    /// <summary>
    /// Both values are passed through as given, with no clamping.
    /// </summary>
    public static string SetLabelMode(int lengthMm, int gapMm) => $"^Q{lengthMm},{gapMm}";
    // ~S,OFFSETX / ~S,OFFSETY, range ±100.
    public static string SetOffsetX(int dots) => $"~S,OFFSETX,{ClampOffset(dots)}";
    public static string SetOffsetY(int dots) => $"~S,OFFSETY,{ClampOffset(dots)}";
    // ~Q, sign always given (+5/-5/+0).
    public const int OffsetMin = -100, OffsetMax = 100;
    /// <summary>
    /// Clamps to -100..100 dots, so 150 becomes 100 and -250 becomes -100; both offset commands and
    /// ~Q share this range.
    /// </summary>
    public static int ClampOffset(int dots) => Math.Clamp(dots, OffsetMin, OffsetMax);
    public static string SetPrintFieldOffset(int dots)
        => $"~Q{ClampOffset(dots).ToString("+0;-0;+0", CultureInfo.InvariantCulture)}";
    // Stop position in millimetres, ^E — capped to 0..40 mm.
    public const double StopPositionMin = 0.0, StopPositionMax = 40.0;
    /// <summary>
    /// Clamps to 0..40 mm, then rounds to one decimal, so 12.34 becomes 12.3 and 55 becomes 40.
    /// </summary>
    public static double ClampStopPosition(double mm) =>
        Math.Round(Math.Clamp(mm, StopPositionMin, StopPositionMax), 1);
    public static string SetStopPosition(double mm)
        => $"^E{ClampStopPosition(mm).ToString("0.#", CultureInfo.InvariantCulture)}";
}
