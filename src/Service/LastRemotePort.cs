/*
 * Remembers one remote printer between runs as a single pipe-separated line in a per-user file;
 * Save writes a network printer as kind, host and TCP port, or a Bluetooth one as kind and COM
 * port, and Load rebuilds a PortInfo from that line.
 */
using System;
using System.IO;
using WelbeFen.Models;

namespace WelbeFen.Service;

/// <summary>Последний выбранный сетевой или Bluetooth-принтер; хранится в файле в папке данных
/// приложения пользователя.</summary>
public static class LastRemotePort
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelbeFen", "last-port.txt");

    public static void Save(PortInfo port)
    {
        // Any other port kind maps to null and leaves the existing file untouched.
        var entry = port.Kind switch
        {
            PortKind.Network => $"net|{port.Host}|{port.TcpPort}",
            PortKind.Bluetooth => $"bt|{port.ComPort}",
            _ => null
        };
        if (entry is null)
        {
            return;
        }
        // Failures creating the folder or writing the file are ignored, so the caller gets no
        // error.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, entry);
        }
        catch (Exception)
        {
        }
    }

    public static PortInfo? Load()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return null;
            }
            var parts = File.ReadAllText(FilePath).Trim().Split('|');
            if (parts.Length == 3 && parts[0] == "net" && int.TryParse(parts[2], out var tcpPort))
            {
                return new PortInfo { Kind = PortKind.Network, Name = parts[1], Host = parts[1], TcpPort = tcpPort };
            }
            if (parts.Length == 2 && parts[0] == "bt")
            {
                return new PortInfo { Kind = PortKind.Bluetooth, Name = parts[1], ComPort = parts[1] };
            }
            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
