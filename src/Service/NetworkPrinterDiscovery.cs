/*
 * Finds network label printers by merging Windows print queues on Standard TCP/IP ports with every
 * host address of the machine's active IPv4 subnets. DiscoverAsync builds one target list,
 * ScanOpenAsync keeps the targets that accept a TCP connection, and ClassifyAsync either trusts a
 * queue's driver hint or asks LooksLikeGodexAsync, which searches SNMP and HTTP replies for the
 * vendor string. Only hosts that pass are sent the EZPL query through ProbeEzplAsync, and MakePort
 * turns the outcome into a PortInfo marked verified when that query answered. The network helpers
 * turn their errors into empty, false or null results instead of throwing.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using WelbeFen.API;
using WelbeFen.Models;
using Microsoft.Win32;

namespace WelbeFen.Service;

/// <summary>Поиск GODEX по локальной сети (Ethernet и Wi-Fi). Кандидаты для проверки — принтеры,
/// установленные как <b>порт TCP/IP</b> в очередях печати Windows, и все адреса локальных
/// подсетей на порту 9100. Принтер узнают по драйверу очереди, SNMP или HTTP-заголовку, затем
/// подтверждают EZPL-запросом. Поиск может занимать десятки секунд.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class NetworkPrinterDiscovery
{
    /// <summary>
    /// The connect timeout for the bulk scan is short because a /24 alone yields up to 254 targets;
    /// ScanParallelism caps concurrent attempts, and ProbeTimeoutMs bounds a whole EZPL exchange.
    /// </summary>
    private const int ScanConnectTimeoutMs = 450;
    private const int ScanParallelism = 128;
    private const int ProbeTimeoutMs = 9000;

    public static async Task<List<PortInfo>> DiscoverAsync(Action<LogDirection, string> log)
    {
        var known = ReadWindowsNetworkPrinters();
        var hosts = EnumerateLocalSubnetHosts();
        log(LogDirection.Info,
            $"Поиск сетевых принтеров (Ethernet / Wi-Fi): {hosts.Count} адресов в локальной сети, {known.Count} из очередей печати Windows");

        // Queue entries keep their configured port, while subnet addresses are tried on the
        // default port; Distinct drops a pair that appears in both lists.
        var targets = known
            .Select(k => (k.Host, k.Port))
            .Concat(hosts.Select(host => (host, PortInfo.DefaultNetworkPort)))
            .Distinct()
            .ToList();
        var open = await ScanOpenAsync(targets);

        var ports = (await Task.WhenAll(open.Select(async target =>
        {
            // The lookup ignores case in the host, so a matching queue entry supplies its queue
            // name and driver hint to the open target.
            var hit = known.FirstOrDefault(k =>
                string.Equals(k.Host, target.Host, StringComparison.OrdinalIgnoreCase) && k.Port == target.Port);
            try
            {
                return await ClassifyAsync(target.Host, target.Port, hit);
            }
            catch (Exception ex)
            {
                // A failure on one host is logged and becomes null, so it neither aborts the other
                // checks nor appears in the result.
                log(LogDirection.Error, $"Ошибка проверки {target.Host}:{target.Port}: {ex.Message}");
                return null;
            }
        })))
            .Where(p => p is not null)
            .Select(p => p!)
            .ToList();
        // Unverified entries are hosts judged to be the vendor's that did not answer the EZPL
        // query.
        log(LogDirection.Info, ports.Count > 0
            ? $"Сетевые принтеры GODEX: {ports.Count(p => p.IsVerified)} ответили, {ports.Count(p => !p.IsVerified)} не ответили"
            : "Сетевые принтеры GODEX не найдены");
        return ports;
    }

    /// <summary>Адреса и порты сетевых очередей печати Windows с драйвером GODEX.</summary>
    public static IEnumerable<(string Host, int Port)> KnownGodexHosts() => ReadWindowsNetworkPrinters()
        .Where(static k => k.IsGodexDriver)
        .Select(static k => (k.Host, k.Port));

    /// <summary>
    /// Checks a single known address: returns null only when the port refuses a connection within 2
    /// seconds, otherwise a PortInfo whose IsVerified shows whether the EZPL query answered.
    /// </summary>
    public static async Task<PortInfo?> ProbeHostAsync(string host, int port)
    {
        if (!await IsPortOpenAsync(host, port, 2000))
        {
            return null;
        }
        var result = await ProbeEzplAsync(host, port);
        return MakePort(host, port, result, string.Empty, result is not null);
    }

    public static async Task<EzplProbe.Result?> ProbeEzplAsync(string host, int port)
    {
        // Запрос выполняется в потоке пула. По истечении времени ожидание обрывается, а ошибка
        // незавершённой задачи помечается как обработанная.
        var work = Task.Run(() =>
        {
            // The client is disposed when Identify returns, even if the caller has already stopped
            // waiting after the timeout.
            using var client = new TcpClient();
            if (!SocketConnect.TryConnect(client, host, port, 2000))
            {
                return null;
            }
            client.NoDelay = true;
            var socket = client.Client;
            var buffer = new byte[8192];
            // The reader delegate does not wait: it returns only bytes already queued on the
            // socket, at most 8 KB per call, and an empty string when nothing has arrived, leaving
            // any waiting to Identify.
            return EzplProbe.Identify(
                text => socket.Send(System.Text.Encoding.ASCII.GetBytes(text)),
                () => socket.Available > 0
                    ? System.Text.Encoding.Latin1.GetString(buffer, 0, socket.Receive(buffer, Math.Min(buffer.Length, socket.Available), SocketFlags.None))
                    : string.Empty,
                true);
        });
        try
        {
            // WaitAsync only stops waiting; it does not cancel the work, which keeps running on
            // the pool thread.
            return await work.WaitAsync(TimeSpan.FromMilliseconds(ProbeTimeoutMs));
        }
        catch (Exception)
        {
            _ = work.ContinueWith(static t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            return null;
        }
    }

    /// <returns>Описание принтера или <c>null</c>, если узел не похож на GODEX.</returns>
    private static async Task<PortInfo?> ClassifyAsync(string host, int port, KnownPrinter? queue)
    {
        var isGodexDriver = queue?.IsGodexDriver ?? false;
        // Без очереди с драйвером GODEX принтер узнают по SNMP и HTTP-заголовку.
        if (!isGodexDriver)
        {
            isGodexDriver = await LooksLikeGodexAsync(host);
        }
        // Чужое устройство: EZPL-запрос ему не посылается.
        if (!isGodexDriver)
        {
            return null;
        }
        var result = await ProbeEzplAsync(host, port);
        // A host judged to be the vendor's is still returned when the EZPL query fails, just
        // unverified.
        return MakePort(host, port, result, queue?.QueueName ?? string.Empty, result is not null);
    }

    private static PortInfo MakePort(string host, int port, EzplProbe.Result? result, string queueName, bool verified)
    {
        var model = result?.Model ?? string.Empty;
        // Name order: probed model, then queue name, then a generic label if verified, else the
        // bare host. Description prefers the serial number, otherwise shows the queue name only
        // when the name did not come from it; a probed model with a queue but no serial gets the
        // model as name and the queue as description.
        var name = model.Length > 0 ? "GODEX " + model : queueName.Length > 0 ? queueName : verified ? "Принтер GODEX" : host;
        var description = !string.IsNullOrWhiteSpace(result?.SerialNumber) ? "S/N " + result.SerialNumber
            : name != queueName ? queueName : string.Empty;
        return new PortInfo { Kind = PortKind.Network, Name = name, Host = host, TcpPort = port, Description = description, IsVerified = verified };
    }

    /// <summary>Принтер считается GODEX, если хоть один сервис отвечает строкой GODEX: SNMP
    /// (sysDescr) или HTTP-сервер.</summary>
    private static async Task<bool> LooksLikeGodexAsync(string host)
    {
        var snmpTask = ReadSnmpSysDescrAsync(host);
        var httpTask = ReadHttpBannerAsync(host);
        // Both queries run concurrently and catch their own errors, so reading Result after
        // WhenAll does not throw.
        await Task.WhenAll(snmpTask, httpTask);
        return Contains(snmpTask.Result, "godex") || Contains(httpTask.Result, "godex");
    }

    /// <summary>
    /// Case-insensitive substring test, used both for service replies and for registry driver and
    /// queue names.
    /// </summary>
    private static bool Contains(string text, string value) =>
        text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>Запрос GetRequest 1.3.6.1.2.1.1.1.0 (sysDescr) со community «public».</summary>
    private static async Task<string> ReadSnmpSysDescrAsync(string host)
    {
        byte[] request =
        [
            0x30, 0x26, 0x02, 0x01, 0x00, 0x04, 0x06, 0x70, 0x75, 0x62, 0x6C, 0x69, 0x63,
            0xA0, 0x19, 0x02, 0x01, 0x01, 0x02, 0x01, 0x00, 0x02, 0x01, 0x00,
            0x30, 0x0E, 0x30, 0x0C, 0x06, 0x08, 0x2B, 0x06, 0x01, 0x02, 0x01, 0x01, 0x01, 0x00, 0x05, 0x00
        ];
        try
        {
            // The token limits only the wait for a reply, to 1.2 seconds; a timeout, unreachable
            // host or absent SNMP agent all give an empty string.
            using var cts = new CancellationTokenSource(1200);
            using var udp = new UdpClient();
            await udp.SendAsync(request, request.Length, host, 161);
            var reply = await udp.ReceiveAsync(cts.Token);
            // The reply is not parsed as SNMP: the raw bytes are decoded as Latin-1 and searched
            // as text, so the vendor string is found wherever it appears in the packet.
            return System.Text.Encoding.Latin1.GetString(reply.Buffer);
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    private static async Task<string> ReadHttpBannerAsync(string host)
    {
        try
        {
            // One token bounds the write and every read together, separate from the 1.8-second
            // connect timeout; a timeout discards bytes already received and returns an empty
            // string.
            using var cts = new CancellationTokenSource(1800);
            using var client = new TcpClient();
            if (!await SocketConnect.TryConnectAsync(client, host, 80, 1800))
            {
                return string.Empty;
            }
            var stream = client.GetStream();
            // HTTP/1.0 with Connection: close makes the server end the stream, which the loop sees
            // as a zero-byte read.
            var request = System.Text.Encoding.ASCII.GetBytes(
                $"GET / HTTP/1.0\r\nHost: {host}\r\nConnection: close\r\n\r\n");
            await stream.WriteAsync(request, cts.Token);

            var buffer = new byte[16384];
            var total = 0;
            // At most 16 KB is kept; reading stops once the buffer is full even if the server
            // sends more.
            while (total < buffer.Length)
            {
                var read = await stream.ReadAsync(buffer.AsMemory(total), cts.Token);
                if (read == 0)
                {
                    break;
                }
                total += read;
            }
            return System.Text.Encoding.Latin1.GetString(buffer, 0, total);
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    private static async Task<List<(string Host, int Port)>> ScanOpenAsync(List<(string Host, int Port)> targets)
    {
        var open = new List<(string Host, int Port)>();
        // The semaphore keeps at most ScanParallelism connects in flight; each target task waits
        // for a slot before connecting.
        using var gate = new SemaphoreSlim(ScanParallelism);
        await Task.WhenAll(targets.Select(async target =>
        {
            await gate.WaitAsync();
            try
            {
                if (await IsPortOpenAsync(target.Host, target.Port, ScanConnectTimeoutMs))
                {
                    // Tasks finish on different threads, so additions to the shared list are
                    // locked; the list ends up in completion order, not target order.
                    lock (open)
                    {
                        open.Add(target);
                    }
                }
            }
            finally
            {
                gate.Release();
            }
        }));
        return open;
    }

    private static async Task<bool> IsPortOpenAsync(string host, int port, int timeoutMs)
    {
        try
        {
            using var client = new TcpClient();
            // Any exception from creating or connecting the client counts as a closed port.
            return await SocketConnect.TryConnectAsync(client, host, port, timeoutMs);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static List<string> EnumerateLocalSubnetHosts()
    {
        var hosts = new HashSet<string>();
        NetworkInterface[] interfaces;
        try
        {
            interfaces = NetworkInterface.GetAllNetworkInterfaces();
        }
        catch (Exception)
        {
            return hosts.ToList();
        }

        foreach (var ni in interfaces)
        {
            if (ni.OperationalStatus != OperationalStatus.Up
                || ni.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
            {
                continue;
            }
            foreach (var unicast in ni.GetIPProperties().UnicastAddresses)
            {
                if (unicast.Address.AddressFamily != AddressFamily.InterNetwork)
                {
                    continue;
                }
                var bytes = unicast.Address.GetAddressBytes();
                if (bytes[0] == 169 && bytes[1] == 254)
                {
                    continue;
                }
                var prefix = unicast.PrefixLength;
                if (prefix < 22)
                {
                    prefix = 24; // своя /24 быстрее, чем сканировать огромную сеть
                }
                // A /31 or /32 has no host range between network and broadcast, so it is skipped.
                if (prefix > 30)
                {
                    continue;
                }
                var ip = ToUInt(bytes);
                var mask = prefix == 0 ? 0u : 0xFFFFFFFFu << (32 - prefix);
                var network = ip & mask;
                var broadcast = network | ~mask;
                for (var host = network + 1; host < broadcast; host++)
                {
                    if (host != ip)
                    {
                        hosts.Add(FromUInt(host));
                    }
                }
            }
        }
        return hosts.ToList();
    }

    /// <summary>
    /// The first octet occupies the high byte, matching the mask arithmetic above; FromUInt
    /// reverses it.
    /// </summary>
    private static uint ToUInt(byte[] b) => ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];

    private static string FromUInt(uint ip) => new IPAddress(
    [
        (byte)(ip >> 24), (byte)(ip >> 16), (byte)(ip >> 8), (byte)ip
    ]).ToString();

    private sealed record KnownPrinter(string Host, int Port, string QueueName, bool IsGodexDriver);

    /// <summary>
    /// Reads print queues from the local machine registry and keeps those whose port name has an
    /// entry under the Standard TCP/IP Port monitor.
    /// </summary>
    private static List<KnownPrinter> ReadWindowsNetworkPrinters()
    {
        var result = new List<KnownPrinter>();
        try
        {
            using var printers = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Printers");
            using var ports = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports");
            if (printers is null || ports is null)
            {
                return result;
            }
            foreach (var queueName in printers.GetSubKeyNames())
            {
                using var printer = printers.OpenSubKey(queueName);
                var portName = printer?.GetValue("Port")?.ToString();
                var driver = printer?.GetValue("Printer Driver")?.ToString() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(portName))
                {
                    continue;
                }
                using var port = ports.OpenSubKey(portName);
                if (port is null)
                {
                    continue; // локальный порт (LPT/USB) — не сетевой
                }
                // A missing or non-integer Protocol value is treated as RAW and kept.
                if (port.GetValue("Protocol") is int protocol && protocol != 1)
                {
                    continue; // не RAW
                }
                // HostName is preferred over IPAddress; a port with neither is skipped.
                var host = port.GetValue("HostName")?.ToString();
                if (string.IsNullOrWhiteSpace(host))
                {
                    host = port.GetValue("IPAddress")?.ToString();
                }
                if (string.IsNullOrWhiteSpace(host))
                {
                    continue;
                }
                // A missing or non-positive PortNumber falls back to the default network port.
                var tcpPort = port.GetValue("PortNumber") is int p && p > 0 ? p : PortInfo.DefaultNetworkPort;
                // The driver hint is set when either the driver or the queue name contains the
                // vendor string, ignoring case.
                var isGodex = Contains(driver, "godex") || Contains(queueName, "godex");
                result.Add(new KnownPrinter(host.Trim(), tcpPort, queueName, isGodex));
            }
        }
        catch (Exception)
        {
            // реестр недоступен — сканируем только подсеть
        }
        // Entries read before a registry error are still returned.
        return result;
    }
}
