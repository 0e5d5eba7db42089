using System.IO.Ports;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;
using WelbeFen.Models;
using Microsoft.Win32;

namespace WelbeFen.Service;

/// <summary>
/// Обнаружение Bluetooth-принтеров GoDEX на Windows.
///
/// Виртуальный COM-порт Bluetooth-сопряжения — это SPP-порт, и опрашивать каждый
/// сопряжённый SPP-порт нельзя: чужое устройство получило бы ложную команду.
/// Поэтому фильтрация сперва идёт по имени устройства: принтеры GoDEX объявляются
/// строкой вида «GODEX EZ6250i SN:...». К остальным мы не обращаемся вовсе.
///
/// Пары COM-порт–устройство читаются из реестра Windows.
/// </summary>
[SupportedOSPlatform("windows")]
public static class BluetoothPortDiscovery
{
    /// <summary>
    /// Префикс GUID-а серийного SPP-профиля (00001101) в именах подключей BTHENUM.
    /// Ищется префикс, а не равенство, и без учёта регистра.
    /// </summary>
    private const string SppServicePrefix = "{00001101-";

    /// <summary>
    /// Потолок одной пробы Bluetooth-порта.
    /// </summary>
    private const int ProbeTimeoutMs = 20000;

    public static async Task<List<PortInfo>> DiscoverAsync(Action<LogDirection, string> log)
    {
        var active = ListPorts();
        // Only outgoing ports are considered, because incoming SPP ports have no remote device
        // whose name could be checked.
        var godex = active.Where(p => p.IsOutgoing).ToList();
        var kept = godex.Where(p => IsGodexName(p.DeviceName)).ToList();
        // Bluetooth-порты сопряжённых клавиатур, наушников и прочих устройств не опрашиваем.
        var skipped = godex.Count - kept.Count;
        if (skipped > 0)
            log(LogDirection.Info, $"Bluetooth: пропущено устройств без «GODEX» в имени: {skipped}");
        if (kept.Count == 0)
        {
            log(LogDirection.Info, "Bluetooth: сопряжённых принтеров GODEX нет");
            return new List<PortInfo>();
        }
        log(LogDirection.Info, "Bluetooth: проверяем "
            + string.Join(", ", kept.Select(p => p.DeviceName.Length > 0 ? $"{p.ComPort} ({p.DeviceName})" : p.ComPort)));

        // All kept printers are probed at the same time, each on its own port. Task.WhenAll keeps
        // the input order, so the result lines up with the kept list.
        var results = (await Task.WhenAll(kept.Select(ProbeAsync))).ToList();
        log(LogDirection.Info, $"Bluetooth: ответили {results.Count(p => p.IsVerified)} из {results.Count}");
        return results;
    }

    /// <summary>Принтер GoDEX — судя по строке имени устройства из реестра.</summary>
    public static bool IsGodexName(string name) =>
        name.IndexOf("godex", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Опрашивает порт через <see cref="EzplProbe"/> и разбирает ответ;
    /// зависание драйвера отсекает <see cref="ProbeTimeoutMs"/>.
    /// </summary>
    public static async Task<PortInfo> ProbeAsync(BluetoothComPort port)
    {
        EzplProbe.Result? result = null;
        try
        {
            // WaitAsync only stops the wait: on timeout the Task.Run work keeps running and may
            // still hold the port open. Any exception, timeout included, leaves result null, so
            // the port is still listed, but as unconfirmed.
            result = await Task.Run(() => ProbeCom(port.ComPort)).WaitAsync(TimeSpan.FromMilliseconds(ProbeTimeoutMs));
        }
        catch
        {
            /* проба не удалась или порт завис — отдаём в списке как есть */
        }

        var model = result?.Model ?? string.Empty;
        // The display name falls back in this order: the model reported by the printer, then the
        // registry device name, then the bare COM name.
        var name = model.Length > 0
            ? "GODEX " + model
            : port.DeviceName.Length > 0 ? port.DeviceName : port.ComPort;

        return new PortInfo
        {
            Kind = PortKind.Bluetooth,
            Name = name,
            ComPort = port.ComPort,
            Description = !string.IsNullOrWhiteSpace(result?.SerialNumber) ? "S/N " + result.SerialNumber
                : name != port.DeviceName ? port.DeviceName
                : string.Empty,
            IsVerified = result is not null,
        };
    }

    /// <summary>
    /// Повторная проба порта по имени COM; если порта нет среди сопряжённых,
    /// пробуем его без имени устройства.
    /// </summary>
    public static Task<PortInfo> ReprobeAsync(string comPort)
    {
        // Ports are matched by name without regard to case, so "com5" finds COM5. If the port is
        // not found, it is probed with no name or address and marked outgoing, so the probe still
        // runs.
        var port = ListPorts().FirstOrDefault(p => string.Equals(p.ComPort, comPort, StringComparison.OrdinalIgnoreCase))
            ?? new BluetoothComPort(comPort, string.Empty, string.Empty, true);
        return ProbeAsync(port);
    }

    /// <summary>
    /// Открывает COM-порт и опознаёт принтер через <see cref="EzplProbe"/>.
    /// </summary>
    private static EzplProbe.Result? ProbeCom(string comPort)
    {
        // The short ReadTimeout matters little here, because the read callback below returns only
        // what is already buffered and never blocks. The probe's own loop sets how long it waits.
        using var serial = new SerialPort(comPort, 9600)
        {
            ReadTimeout = 300,
            WriteTimeout = 5000,
            Encoding = Encoding.Latin1,
        };

        serial.Open();
        try
        {
            return EzplProbe.Identify(
                text => serial.Write(text),
                () => serial.BytesToRead > 0 ? serial.ReadExisting() : string.Empty,
                readConfig: true);
        }
        finally
        {
            serial.Close();
        }
    }

    /// <summary>
    /// Все COM-порты Bluetooth: активные порты драйвера <c>BthModem</c> и порты,
    /// найденные через <see cref="ListPorts"/>.
    /// </summary>
    public static HashSet<string> ListAllBluetoothComNames()
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (device, com) in ReadActiveSerialPorts())
        {
            // BthModem ports are added even when no SPP instance maps to them, so this set can be
            // larger than what ListPorts returns.
            if (device.IndexOf("BthModem", StringComparison.OrdinalIgnoreCase) >= 0)
                names.Add(com);
        }

        foreach (var p in ListPorts())
            names.Add(p.ComPort);
        return names;
    }

    /// <summary>
    /// Активные Bluetooth-COM-порты SPP-профиля с адресом и именем устройства.
    ///
    /// Порты берутся из подключей <c>BTHENUM</c> SPP-службы; адрес устройства — из имени
    /// экземпляра. Порт с ненулевым адресом считается исходящим. Один COM-порт
    /// попадает в список один раз.
    /// </summary>
    public static List<BluetoothComPort> ListPorts()
    {
        var result = new List<BluetoothComPort>();
        // Only ports currently listed in SERIALCOMM are kept, so stale BTHENUM entries of
        // disconnected devices are skipped.
        var active = ReadActiveSerialPorts().Select(p => p.Port).ToHashSet(StringComparer.OrdinalIgnoreCase);

        try
        {
            using var enumKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\BTHENUM");
            if (enumKey is null)
                return result;

            foreach (var instance in enumKey.GetSubKeyNames())
            {
                // Only SPP service instances are considered; other Bluetooth profiles are skipped
                // here.
                if (!instance.StartsWith(SppServicePrefix, StringComparison.OrdinalIgnoreCase))
                    continue;
                using var sppKey = enumKey.OpenSubKey(instance);
                if (sppKey is null)
                    continue;

                foreach (var subName in sppKey.GetSubKeyNames())
                {
                    using var inst = sppKey.OpenSubKey(subName);
                    if (inst is null)
                        continue;

                    var com = ReadPortName(inst);
                    if (com.Length == 0 || !active.Contains(com))
                        continue;

                    // The instance name carries the remote MAC as twelve hex digits between "&"
                    // and "_". If that pattern is missing, the address stays empty and the port is
                    // not outgoing.
                    var addrMatch = Regex.Match(subName, @"&([0-9A-Fa-f]{12})_");
                    var address = addrMatch.Success ? addrMatch.Groups[1].Value : string.Empty;
                    // An all-zero address (twelve zeros) marks a port bound to no remote device,
                    // so it counts as incoming. Only ports with a real address are treated as
                    // outgoing and probed.
                    var isOutgoing = address.Length > 0 && address.Trim('0').Length > 0;

                    result.Add(new BluetoothComPort(com, ReadDeviceName(address), address, isOutgoing));
                }
            }
        }
        catch
        {
            /* реестр недоступен — обнаружение по BTHENUM пропускаем */
        }

        // A COM port can appear under several SPP instances; the first one found wins, so each
        // port is listed once.
        return result
            .GroupBy(p => p.ComPort, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();
    }

    private static string ReadPortName(RegistryKey instance)
    {
        using var paramsKey = instance.OpenSubKey(@"Device Parameters");
        var port = paramsKey?.GetValue("PortName")?.ToString();
        // PortName is preferred. FriendlyName is only a fallback, and its COM name is upper-cased
        // so it matches the case-insensitive comparisons elsewhere.
        if (!string.IsNullOrWhiteSpace(port))
            return port.Trim();

        // Иначе номер порта берём из FriendlyName вида «... (COM11)».
        var m = Regex.Match(instance.GetValue("FriendlyName")?.ToString() ?? string.Empty,
            @"\((COM\d+)\)", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value.ToUpperInvariant() : string.Empty;
    }

    /// <summary>
    /// Имя устройства из <c>...Devices\&lt;addr&gt;\Name</c> (REG_BINARY в UTF-8 или строка).
    /// </summary>
    private static string ReadDeviceName(string address)
    {
        // No usable address means there is no Devices subkey to read.
        if (address.Length == 0 || address.Trim('0').Length == 0)
            return string.Empty;
        try
        {
            using var devKey = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\BTHPORT\Parameters\Devices\" + address.ToLowerInvariant());
            return devKey?.GetValue("Name") switch
            {
                byte[] raw => Encoding.UTF8.GetString(raw).TrimEnd('\0').Trim(),
                string s => s.Trim(),
                _ => string.Empty,
            };
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>Активные COM-порты из <c>HARDWARE\DEVICEMAP\SERIALCOMM</c>: имя устройства и порт.</summary>
    private static List<(string Device, string Port)> ReadActiveSerialPorts()
    {
        var ports = new List<(string, string)>();
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
            if (key is null)
                return ports;
            foreach (var name in key.GetValueNames())
            {
                var port = key.GetValue(name)?.ToString();
                // Blank values are dropped so that an empty port never gets into the active set.
                if (!string.IsNullOrWhiteSpace(port))
                    ports.Add((name, port.Trim()));
            }
        }
        catch
        {
            /* HKLM недоступен — пустой список */
        }

        return ports;
    }

    /// <param name="ComPort">Имя COM-порта, например <c>COM5</c>.</param>
    /// <param name="DeviceName">Имя устройства, например <c>GODEX EZ6250i SN:...</c>.</param>
    /// <param name="Address">MAC Bluetooth-устройства из имени экземпляра.</param>
    /// <param name="IsOutgoing"><c>true</c> — порт привязан к адресу удалённого устройства (исходящий).</param>
    public sealed record BluetoothComPort(string ComPort, string DeviceName, string Address, bool IsOutgoing);
}
