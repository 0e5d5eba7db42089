/*
 * Declares the native entry points of the GODEX driver library for P/Invoke. Every call goes
 * straight to the library by name. Nothing here checks return values or holds state: opening a
 * port, sending, reading and closing are all left to the caller and to the driver itself.
 */
using System.Runtime.InteropServices;

namespace WelbeFen.API;

/// <summary>
/// Функции нативного драйвера GODEX (Ezio64). Буферы byte[] заполняет драйвер.
/// </summary>
internal static class EZioApi
{
    /// <summary>
    /// The runtime resolves this bare name per platform, for example to libEzio64.so on Linux.
    /// </summary>
    private const string Dll = "Ezio64";

    [DllImport(Dll)] public static extern int FindFirstUSB(byte[] buffer);
    [DllImport(Dll)] public static extern int FindNextUSB(byte[] buffer);
    [DllImport(Dll)] public static extern void OpenUSB(string usbId);
    /// <summary>
    /// Strings use the default marshalling here (ANSI on Windows, UTF-8 elsewhere). A bool return
    /// is read as a 4-byte Win32 BOOL.
    /// </summary>
    [DllImport(Dll)] public static extern bool OpenDriver(string portName);
    [DllImport(Dll)] public static extern bool OpenNet(string ip, string port);
    [DllImport(Dll)] public static extern bool openport(int port);
    [DllImport(Dll)] public static extern void closeport();
    [DllImport(Dll)] public static extern int sendcommand(string command);
    [DllImport(Dll)] public static extern void sendbuf(byte[] data, int length);
    [DllImport(Dll)] public static extern int RcvBuf(byte[] buffer, int length);
    [DllImport(Dll)] public static extern int setbaudrate(int baud);
    [DllImport(Dll)] public static extern void GetDllVersion(byte[] buffer);
    [DllImport(Dll)] public static extern int Download_FW(string fileName);
}
