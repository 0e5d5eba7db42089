/*
 * Keeps one printer connection for the app. Wired USB, COM and LPT ports go through the
 * GodexPrinter driver wrapper, while network and Bluetooth links use an IPrinterTransport opened
 * directly. Sends, queries, reads, wired connects and probes are serialized by the single-slot
 * semaphore _io, which TryEnterDriver takes and a finally block releases. Public send, query and
 * read calls are bounded by WithTimeout. A timeout, an I/O exception or confirmed silence leads to
 * DropConnection, which clears the state and raises ConnectionStateChanged. Every event is
 * appended to Log on the Avalonia UI thread.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Threading;
using Avalonia.Threading;
using WelbeFen.API;
using WelbeFen.Models;
using Microsoft.Win32;

namespace WelbeFen.Service;

/// <summary>
/// Сервис подключения к принтеру и обмена с ним.
/// USB, COM и LPT работают через нативную Godex DLL,
/// а Bluetooth и сеть — напрямую по COM / TCP, мимо DLL.
/// </summary>
[SupportedOSPlatform("windows")]
public class PrinterConnectionService
{
    /// <summary>Открывать удалённую связь дольше этого считаем, что принтер не отвечает.</summary>
    private const int RemoteOpenTimeoutMs = 25000;
    /// <summary>
    /// Default overall time budget, in ms, for a send, a query or a raw read.
    /// </summary>
    private const int DefaultTimeoutMs = 12000;
    /// <summary>
    /// Default wait for the _io lock, and also the upper limit the query path allows for that wait.
    /// </summary>
    private const int DriverWaitMs = 10000;
    /// <summary>
    /// How long Disconnect waits for the lock before leaving the driver open; also caps the
    /// follow-up status read in StillAnswers.
    /// </summary>
    private const int DisconnectWaitMs = 3000;
    /// <summary>
    /// Time held back from a query's budget: it is subtracted both from the lock wait and from the
    /// read budget.
    /// </summary>
    private const int ReadMarginMs = 1500;
    /// <summary>
    /// Upper bound for any single read, and the default for TransportRead.
    /// </summary>
    private const int MaxReadMs = 40000;

    /// <summary>
    /// One driver instance is reopened for every wired connection and probe, so it may only be used
    /// while _io is held.
    /// </summary>
    private readonly GodexPrinter _printer = new();
    /// <summary>
    /// When non-null, TransportSend and TransportRead use this direct channel instead of the
    /// driver.
    /// </summary>
    private IPrinterTransport? _remote;
    /// <summary>
    /// Port of the live connection, null when disconnected; it feeds the network properties and the
    /// rediscovery step in DiscoverPortsAsync.
    /// </summary>
    private PortInfo? _currentPort;
    /// <summary>
    /// Set after PRINTINFO returns nothing on a live connection and reset by ConnectAsync. It is
    /// volatile because pool threads read and write it.
    /// </summary>
    private volatile bool _printInfoUnsupported;

    /// <summary>
    /// AddLog only ever adds to this collection on the UI thread.
    /// </summary>
    public ObservableCollection<LogEntry> Log { get; } = [];
    public bool IsConnected { get; private set; }
    public string CurrentPortName { get; private set; } = string.Empty;

    /// <summary>Сетевой адрес подключённого принтера; пусто без подключения.</summary>
    public string NetworkAddress
        => IsConnected ? _currentPort?.NetworkAddress ?? string.Empty : string.Empty;
    public string DllVersion { get; private set; } = string.Empty;

    /// <summary>
    /// True only for a live TCP connection; a Bluetooth link is also remote but does not count.
    /// </summary>
    public bool IsNetworkConnection
        => IsConnected && _currentPort?.Kind == PortKind.Network;

    /// <summary>Адрес сетевого принтера или пусто в остальных режимах.</summary>
    public string NetworkHost
        => IsNetworkConnection ? _currentPort?.Host ?? string.Empty : string.Empty;

    /// <summary>
    /// Falls back to the PortInfo default port whenever there is no network link, so callers always
    /// get a usable number.
    /// </summary>
    public int NetworkTcpPort
        => IsNetworkConnection ? _currentPort?.TcpPort ?? PortInfo.DefaultNetworkPort : PortInfo.DefaultNetworkPort;

    /// <summary>
    /// Single-permit semaphore; SemaphoreSlim is not reentrant, so a method holding it must not
    /// call another method that waits on it.
    /// </summary>
    private readonly SemaphoreSlim _io = new(1, 1);

    /// <summary>
    /// Raised after every connect attempt, after a disconnect of a live link, and on a dropped
    /// link; it can fire on a pool thread.
    /// </summary>
    public event Action? ConnectionStateChanged;

    #region Поиск

    /// <summary>Ищет принтеры на USB, COM, LPT, по Bluetooth и в сети — без блокировки интерфейса.</summary>
    public async Task<List<PortInfo>> DiscoverPortsAsync()
    {
        // Локальные порты трогают DLL — только под блокировкой, иначе проверка
        // опросила бы порт, занятый другой операцией.
        var localTask = DiscoverSafelyAsync(() => Task.Run(() =>
        {
            // If a print holds the lock longer than DriverWaitMs, the wired list comes back empty
            // and the Bluetooth and network searches still proceed.
            if (!TryEnterDriver("Поиск принтеров по USB / COM / LPT", DriverWaitMs))
                return new List<PortInfo>();

            try
            {
                // Probing opens and closes each port in turn, which is why it runs inside the
                // lock; a live wired link is opened again afterwards.
                var found = ListCandidatePorts().Where(ProbePort).ToList();
                // Each probe closes the driver, so a live wired connection must be reopened.
                // Remote links never went through the driver and need nothing.
                if (IsConnected && _currentPort is { IsRemote: false } wired)
                    OpenPort(wired);
                return found;
            }
            finally
            {
                _io.Release();
            }
        }), "портах USB / COM / LPT");
        // The Bluetooth and network searches run concurrently with the wired one and log through
        // AddLog, which posts to the UI thread when needed.
        var bluetoothTask = DiscoverSafelyAsync(()
            => BluetoothPortDiscovery.DiscoverAsync((direction, text) =>
                AddLog(direction, text)), "Bluetooth");
        var networkTask = DiscoverSafelyAsync(()
            => NetworkPrinterDiscovery.DiscoverAsync((direction, text) =>
                AddLog(direction, text)), "сети");
        // DiscoverSafelyAsync catches each search's errors, so WhenAll does not throw and every
        // Result below is ready.
        await Task.WhenAll(localTask, bluetoothTask, networkTask);

        // Wired ports come first, then Bluetooth, then network. Within each remote group, verified
        // printers are put ahead of unverified ones, keeping their found order otherwise.
        var result = localTask.Result
                     .Concat(bluetoothTask.Result.OrderByDescending(p => p.IsVerified))
                     .Concat(networkTask.Result.OrderByDescending(p => p.IsVerified))
                     .ToList();

        // A live remote printer may be missing from the scan or found again as a new object. The
        // connected entry either replaces its match or is inserted first, so the list always
        // contains it.
        if (IsConnected && _currentPort is { IsRemote: true } current)
        {
            int index = result.FindIndex(p => p.SameDevice(current));
            if (index >= 0)
                result[index] = current;
            else
                result.Insert(0, current);
        }

        return result;
    }

    /// <summary>
    /// Один сбой поиска не должен превращать весь список в пустой — у многих моделей GODEX
    /// есть и Bluetooth, и сеть, и USB, и нужного кабеля у пользователя может не быть.
    /// </summary>
    private async Task<List<PortInfo>> DiscoverSafelyAsync(Func<Task<List<PortInfo>>> discover, string where)
    {
        try
        {
            return await discover();
        }
        catch (Exception exception)
        {
            AddLog(LogDirection.Error, $"Ошибка поиска принтеров в {where}: {exception.Message}");
            return [];
        }
    }

    /// <summary>Проверяет один выбранный человеком сетевой принтер.</summary>
    public async Task<PortInfo?> ProbeNetworkPrinterAsync(string host, int port)
    {
        AddLog(LogDirection.Info, $"Проверка сетевого принтера {host}:{port}…");
        PortInfo? checkedPrinter = await NetworkPrinterDiscovery
            .ProbeHostAsync(host, port);

        // Three outcomes are logged: null means unreachable; a result that is not verified means
        // the port is open but gave no status reply; a verified result means the printer answered.
        AddLog(checkedPrinter == null ? LogDirection.Error : LogDirection.Info,
            checkedPrinter == null
                ? $"{host}:{port} недоступен"
                : checkedPrinter.IsVerified
                    ? $"{host}:{port} — {checkedPrinter.Name}, принтер ответил"
                    : $"{host}:{port} доступен, но на запрос статуса EZPL не ответил");

        return checkedPrinter;
    }

    /// <summary>
    /// Подключается к первому найденному принтеру: сначала проводные порты, затем
    /// запомненный и известные сетевые адреса. Драйвер работает только по
    /// USB/COM/LPT; сеть и Bluetooth открываются напрямую.
    /// </summary>
    public Task<PortInfo?> ConnectFirstAvailableAsync()
    {
        // Runs on the pool so the synchronous lock wait and the probes do not block the caller.
        return Task.Run(async () =>
        {
            PortInfo? local = null;
            // If the lock is busy, the wired search is skipped and only remote candidates are
            // tried.
            if (TryEnterDriver("Поиск принтера", DriverWaitMs))
            {
                try
                {
                    // Where and FirstOrDefault are lazy, so probing stops at the first port that
                    // answers and later ports are never opened.
                    local = ListCandidatePorts().Where(ProbePort).FirstOrDefault();
                }
                catch (Exception exception)
                {
                    AddLog(LogDirection.Error, $"Ошибка поиска принтеров в портах USB / COM / LPT: {exception.Message}");
                }
                finally
                {
                    // Released before ConnectAsync, which takes the lock again for a wired port.
                    // Holding it would make that wait fail after DriverWaitMs.
                    _io.Release();
                }
            }
            // If a wired printer answered the probe but then fails to connect, the method returns
            // null without trying remote printers.
            if (local != null)
                return await ConnectAsync(local) ? local : null;

            PortInfo? remote = await FindKnownRemotePrinterAsync();
            if (remote != null && await ConnectAsync(remote))
                return remote;

            return null;
        });
    }

    /// <summary>
    /// Ищет сетевой и Bluetooth-принтер без перебора всех COM-портов: сначала
    /// запомненная связь, затем известные сетевые адреса GODEX.
    /// </summary>
    private async Task<PortInfo?> FindKnownRemotePrinterAsync()
    {
        try
        {
            // The remembered link is tried first. A Bluetooth entry is rechecked by its COM port,
            // and a network entry by its host and TCP port.
            var remembered = LastRemotePort.Load();
            if (remembered != null)
            {
                PortInfo? checkedPort = remembered.Kind == PortKind.Bluetooth
                    ? await BluetoothPortDiscovery.ReprobeAsync(remembered.ComPort)
                    : await NetworkPrinterDiscovery.ProbeHostAsync(
                        remembered.Host, remembered.TcpPort);
                // Only a printer that gave a status reply is accepted; an open port alone is not
                // enough.
                if (checkedPort?.IsVerified == true)
                    return checkedPort;
            }

            // Known hosts are probed one at a time, in order, stopping at the first verified one.
            foreach (var (host, port) in NetworkPrinterDiscovery.KnownGodexHosts())
            {
                PortInfo? checkedPrinter = await NetworkPrinterDiscovery
                    .ProbeHostAsync(host, port);
                if (checkedPrinter?.IsVerified == true)
                    return checkedPrinter;
            }
        }
        catch (Exception exception)
        {
            AddLog(LogDirection.Error, "Ошибка поиска сетевого / Bluetooth-принтера: " +
                                       exception.Message);
        }

        return null;
    }

    /// <summary>
    /// USB, COM и LPT порты, среди которых драйвер ищет принтер.
    /// Сетевые и Bluetooth-каналы ищутся отдельно.
    /// </summary>
    private static IEnumerable<PortInfo> ListCandidatePorts()
    {
        // Candidates are ordered USB, then serial, then parallel. ConnectFirstAvailableAsync takes
        // the first one that answers, so a USB printer wins.
        var result = new List<PortInfo>();

        foreach (string name in GodexPrinter.FindUsbPrinters())
            result.Add(new PortInfo { Kind = PortKind.Usb, Name = name });

        // COM-порты Bluetooth пропускаем — их ищет поиск Bluetooth.
        var bluetoothPorts = BluetoothPortDiscovery.ListAllBluetoothComNames();
        foreach (string name in ReadSerialPortsFromRegistry())
        {
            if (!bluetoothPorts.Contains(name))
                result.Add(new PortInfo { Kind = PortKind.Serial, Name = name });
        }

        foreach (string name in ReadParallelPortsFromRegistry())
            result.Add(new PortInfo { Kind = PortKind.Parallel, Name = name });

        return result;
    }

    /// <summary>
    /// Открывает порт выбранного вида через DLL. Сетевой и Bluetooth-принтер
    /// открываются мимо DLL.
    /// </summary>
    private void OpenPort(PortInfo port)
    {
        // Network and Bluetooth kinds throw, because those links are opened through
        // OpenRemoteAsync. Any unlisted kind falls back to OpenDriver.
        switch (port.Kind)
        {
            case PortKind.Usb:
                _printer.OpenUSB(port.Name);
                break;
            case PortKind.Serial:
            case PortKind.Parallel:
                _printer.OpenDriver(port.Name);
                break;
            case PortKind.Network:
            case PortKind.Bluetooth:
                throw new InvalidOperationException(
                    "сетевой и Bluetooth-принтер открываются через OpenRemoteAsync");
            default:
                _printer.OpenDriver(port.Name);
                break;
        }
    }

    /// <summary>
    /// Opens the port, asks for a status and reports whether a status code was parsed. The driver
    /// is closed afterwards in every case, and any exception counts as no printer.
    /// </summary>
    private bool ProbePort(PortInfo port)
    {
        try
        {
            OpenPort(port);
            // Immediate-response mode is switched on first and given 120 ms before the status
            // request.
            _printer.Send(PrinterCommands.EnableImmediateResponse);
            Thread.Sleep(120);
            _printer.Send(PrinterCommands.GetStatus);
            // Up to 2 idle reads within 1500 ms; an empty parsed code means nothing answered.
            return ConfigParserService.ParseStatus(_printer.Read(2, 1500)).Code.Length > 0;
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            try
            {
                _printer.Close();
            }
            catch
            {
                // ignore
            }
        }
    }

    #endregion

    #region Подключение

    /// <summary>
    /// Always disconnects first, then opens either a direct remote channel or the driver port.
    /// State is set only after the open succeeds, and the finally block raises
    /// ConnectionStateChanged on every outcome, including a false return.
    /// </summary>
    public Task<bool> ConnectAsync(PortInfo port)
    {
        return Task.Run(async () =>
        {
            // Disconnect waits at most DisconnectWaitMs for the lock and may leave the driver
            // open; the wired branch below closes it again under the lock.
            Disconnect();
            try
            {
                if (port.IsRemote)
                {
                    AddLog(LogDirection.Info, $"Подключение к {port.DisplayName}…");
                    // The remote path does not take _io. The channel is kept only after it answers
                    // a status request.
                    _remote = await OpenRemoteAsync(port);
                    if (!CheckRemoteAnswers(_remote))
                    {
                        _remote.Dispose();
                        _remote = null;
                        AddLog(LogDirection.Error,
                            $"{port.DisplayName}: связь установлена, но принтер не ответил на запрос статуса");
                        return false;
                    }

                    // Запоминаем только проверенную удалённую связь — повторное подключение
                    // не должно снова перебирать все порты.
                    LastRemotePort.Save(port);
                }
                else
                {
                    // With the default DriverWaitMs, a busy lock makes the attempt return false
                    // with a logged message instead of throwing.
                    if (!TryEnterDriver("Подключение к " + port.DisplayName))
                        return false;
                    try
                    {
                        // Closes anything the driver still has open, such as a port left behind
                        // when Disconnect could not get the lock.
                        CloseDriverQuietly();
                        OpenPort(port);
                        // The DLL version is read only on the wired path.
                        DllVersion = _printer.GetDllVersion();
                    }
                    finally
                    {
                        _io.Release();
                    }
                }

                // Connection state is published only after the link is open and, for a remote
                // link, verified.
                IsConnected = true;
                // Each new connection gets a fresh attempt at PRINTINFO.
                _printInfoUnsupported = false;
                _currentPort = port;
                CurrentPortName = port.DisplayName;
                AddLog(LogDirection.Info, port.IsRemote
                    ? $"Подключено: {port.DisplayName} ({port.KindName}, напрямую)"
                    : $"Подключено: {port.DisplayName} (DLL: {DllVersion})");
                return true;
            }
            catch (Exception exception)
            {
                // A failure from opening or from the status check leaves no remote channel behind.
                IsConnected = false;
                _remote?.Dispose();
                _remote = null;
                AddLog(LogDirection.Error, $"Не удалось подключиться к {port.DisplayName}: {exception.Message}");
                return false;
            }
            finally
            {
                ConnectionStateChanged?.Invoke();
            }
        });
    }

    /// <summary>
    /// Открывает канал мимо DLL: TCP-сокет для сетевого принтера или COM-порт Bluetooth.
    /// </summary>
    private async Task<IPrinterTransport> OpenRemoteAsync(PortInfo port)
    {
        if (port.Kind == PortKind.Network)
        {
            // The TcpTransport is created on a pool thread, and its messages are logged as Info.
            return await Task.Run(() => new TcpTransport(
                port.Host, port.TcpPort, 4000, text =>
                    AddLog(LogDirection.Info, text)));
        }

        // Открытие порта блокирует — ждём его не дольше отведённого времени.
        Task<IPrinterTransport> opening = Task.Run<IPrinterTransport>(() => new SerialTransport(port.ComPort));
        // WaitAsync stops waiting after RemoteOpenTimeoutMs but does not cancel the open that is
        // still running.
        try
        {
            return await opening.WaitAsync(TimeSpan.FromMilliseconds(RemoteOpenTimeoutMs));
        }
        catch (TimeoutException)
        {
            // Порт может открыться позже — тогда сразу закрываем его.
            opening.ContinueWith(t => t.Result.Dispose(), TaskContinuationOptions.OnlyOnRanToCompletion);
            // The timeout becomes an IOException, so ConnectAsync logs a single readable message.
            throw new IOException($"{port.ComPort}: Bluetooth-принтер не ответил. Он включён и рядом?");
        }
        catch (UnauthorizedAccessException)
        {
            // Access denied on a COM port is reported as the port being in use by another program.
            throw new IOException($"{port.ComPort} занят другой программой");
        }
    }

    /// <summary>
    /// Проверяет, что принтер на открытом канале отвечает на запрос статуса.
    /// </summary>
    private static bool CheckRemoteAnswers(IPrinterTransport transport)
    {
        // Same handshake as ProbePort but with a 150 ms pause and a longer read window: up to 4
        // idle reads within 6000 ms, against the wired probe's 2 reads within 1500 ms.
        transport.Send(PrinterCommands.EnableImmediateResponse);
        Thread.Sleep(150);
        transport.Send(PrinterCommands.GetStatus);
        return EzplProbe.IsStatusReply(transport.Read(idleReads: 4, maxTotalMs: 6000));
    }

    /// <summary>Отправка через прямой канал, если он открыт, иначе через DLL.</summary>
    private void TransportSend(string command)
    {
        // No lock is taken here, so callers must already hold _io.
        if (_remote != null)
            _remote.Send(command);
        else
            _printer.Send(command);
    }

    /// <summary>Чтение через прямой канал, если он открыт, иначе через DLL.</summary>
    private string TransportRead(int idleReads = 6, int maxTotalMs = MaxReadMs)
    {
        return _remote != null
            ? _remote.Read(idleReads, maxTotalMs)
            : _printer.Read(idleReads, maxTotalMs);
    }

    /// <summary>
    /// Clears state before closing anything, so other callers see no connection at once. The log
    /// entry and the event happen only if a link was live.
    /// </summary>
    public void Disconnect()
    {
        bool wasConnected = IsConnected;
        IsConnected = false;
        CurrentPortName = string.Empty;
        _currentPort = null;

        // The field is detached before disposal so no other path picks up a channel that is being
        // closed.
        IPrinterTransport? remote = _remote;
        _remote = null;
        try
        {
            remote?.Dispose();
        }
        catch (Exception exception)
        {
            // Errors while closing are logged only when a connection was live.
            if (wasConnected)
                AddLog(LogDirection.Error, $"Ошибка при отключении: {exception.Message}");
        }

        // A bounded wait keeps a long print from hanging Disconnect. On timeout the driver is left
        // open.
        if (_io.Wait(DisconnectWaitMs))
        {
            try
            {
                CloseDriverQuietly();
            }
            finally
            {
                _io.Release();
            }
        }
        else if (wasConnected)
        {
            // Драйвер занят предыдущей операцией — следующее подключение
            // всё закроет и откроет заново.
            AddLog(LogDirection.Info, "Драйвер ещё занят предыдущей операцией — порт закроется при следующем подключении");
        }

        if (wasConnected)
        {
            AddLog(LogDirection.Info, "Отключено");
            ConnectionStateChanged?.Invoke();
        }

    }

    /// <summary>
    /// Close failures are swallowed so callers can close unconditionally before opening or after
    /// disconnecting.
    /// </summary>
    private void CloseDriverQuietly()
    {
        try
        {
            _printer.Close();
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Все обращения к DLL и прямому каналу упорядочиваем блокировкой;
    /// ждём её не дольше waitMs.
    /// </summary>
    private bool TryEnterDriver(string operation, int waitMs = DriverWaitMs)
    {
        if (_io.Wait(waitMs))
            return true;

        AddLog(LogDirection.Error, $"{operation}: принтер занят предыдущей операцией " +
                                   "(идёт печать или он не отвечает). Повторите позже.");
        return false;
    }

    #endregion

    #region Запросы

    /// <summary>
    /// Sends without reading a reply. On timeout the connection is dropped, and the returned task
    /// still completes without throwing.
    /// </summary>
    public Task SendAsync(string command)
    {
        return WithTimeout(Task.Run(() => SendCore(command)),
            $"команда «{command}» не отправлена: принтер не отвечает");
    }

    private void SendCore(string command)
    {
        // Checked before the lock and again after it, because the link may drop while waiting.
        if (!EnsureConnected())
            return;
        if (!TryEnterDriver($"Команда «{command}» не отправлена"))
            return;

        try
        {
            if (!EnsureConnected())
                return;

            TransportSend(command);
            AddLog(LogDirection.Sent, command);
        }
        catch (Exception exception)
        {
            AddLog(LogDirection.Error, $"Ошибка отправки «{command}»: {exception.Message}");
            // A failed send marks the link lost; the lock is still released in the finally block.
            DropConnection();
        }
        finally
        {
            _io.Release();
        }
    }

    /// <summary>
    /// The single timeoutMs bounds the whole call, the lock wait and the read. dropIfEmpty decides
    /// whether a silent reply may end the connection.
    /// </summary>
    public Task<string> QueryAsync(string command, bool enableImmediateResponse = false,
        int idleReads = 3, int timeoutMs = DefaultTimeoutMs, bool dropIfEmpty = true)
    {
        // On timeout the caller gets an empty string and the link is dropped, while the worker
        // keeps running and holds the lock until its read ends.
        return WithTimeout(Task.Run(() => QueryCore(command, enableImmediateResponse,
                idleReads, dropIfEmpty, timeoutMs)), $"Нет ответа от принтера на «{command}»",
            fallback: string.Empty, timeoutMs: timeoutMs);
    }

    /// <summary>
    /// Пробег принтеров GODEX берётся из ^XGET,PRINTINFO. Модель, не поддерживающая
    /// эту команду, отвечает тишиной, и её опрашивают лишь один раз за подключение:
    /// на каждом обновлении это занимало бы драйвер впустую.
    /// </summary>
    public async Task<PrinterMileage> QueryMileageAsync()
    {
        // Once the model has shown it does not report mileage, the driver is not touched again
        // until the next connection.
        if (_printInfoUnsupported)
            return new PrinterMileage();

        string reply = await QueryAsync(PrinterCommands.GetPrintInfo);
        PrinterMileage mileage = ConfigParserService.ParseMileage(reply);

        // Checking IsConnected keeps an empty reply caused by a lost link from marking the model
        // as unsupported.
        if (mileage.IsEmpty && IsConnected)
        {
            _printInfoUnsupported = true;
            AddLog(LogDirection.Info,
                "Принтер не отдаёт пробег на ^XGET,PRINTINFO — пробег не показывается");
        }
        return mileage;
    }

    private string QueryCore(string command, bool enableImmediateResponse, int idleReads,
        bool dropIfEmpty, int timeoutMs)
    {
        // The stopwatch starts before the lock wait, so a long wait shortens the read that
        // follows.
        var stopwatch = Stopwatch.StartNew();

        if (!EnsureConnected())
            return string.Empty;
        // Блокировку ждём не дольше, чем оставляет время запроса.
        if (!TryEnterDriver($"Запрос «{command}» не выполнен", Math.Clamp(timeoutMs - ReadMarginMs, 0, DriverWaitMs)))
            return string.Empty;

        try
        {
            if (!EnsureConnected())
                return string.Empty;

            // Optional switch to immediate-response mode, with a 120 ms pause before the actual
            // command.
            if (enableImmediateResponse)
            {
                TransportSend(PrinterCommands.EnableImmediateResponse);
                Thread.Sleep(120);
            }

            TransportSend(command);
            AddLog(LogDirection.Sent, command);

            // Read time is what remains of timeoutMs. Example: 12000 total with 2000 ms already
            // spent gives 12000 - 2000 - 1500 = 8500 ms.
            string result = TransportRead(
                idleReads,
                ReadBudget(timeoutMs, stopwatch));

            // A reply of only whitespace counts as silence.
            if (string.IsNullOrWhiteSpace(result))
            {
                // With dropIfEmpty, silence ends the connection unless a follow-up status request
                // shows the printer is still there.
                if (dropIfEmpty && !StillAnswers(command, timeoutMs, stopwatch))
                    DropConnection();
            }
            else
            {
                // Only non-empty replies are logged, trimmed and capped by Compact.
                AddLog(LogDirection.Received, Compact(result));
            }

            return result;
        }
        catch (Exception exception)
        {
            AddLog(LogDirection.Error, $"Ошибка запроса «{command}»: {exception.Message}");
            DropConnection();
            return string.Empty;
        }
        finally
        {
            _io.Release();
        }
    }

    /// <summary>
    /// Пустой ответ ещё не значит потерю связи: если принтер отвечает на запрос
    /// статуса, значит, эта команда ему просто незнакома.
    /// </summary>
    private bool StillAnswers(string command, int timeoutMs, Stopwatch watch)
    {
        // Тишина на сам запрос статуса — уже потеря связи.
        if (command == PrinterCommands.GetStatus) return false;

        try
        {
            // Runs inside QueryCore's lock, so it uses the transport directly without taking _io.
            TransportSend(PrinterCommands.EnableImmediateResponse);
            Thread.Sleep(120);
            TransportSend(PrinterCommands.GetStatus);
            // Two idle reads, capped by DisconnectWaitMs and by the query's remaining time.
            // ReadBudget never goes below 500, so this read gets at least 500 ms even when the
            // budget is spent.
            if (!EzplProbe.IsStatusReply(TransportRead(
                    2, Math.Min(DisconnectWaitMs, ReadBudget(timeoutMs, watch)))))
                return false;

            AddLog(LogDirection.Info,
                $"Принтер не ответил на «{command}», но на связи — вероятно, эта модель или прошивка не знает команду");
            return true;
        }
        catch (Exception)
        {
            // Any transport error here counts as the link being gone.
            return false;
        }
    }

    /// <summary>
    /// Время на чтение: остаток времени запроса за вычетом запаса, от 500 мс до 40 с.
    /// </summary>
    private static int ReadBudget(int timeoutMs, Stopwatch elapsed)
        => (int)Math.Clamp(timeoutMs - elapsed.ElapsedMilliseconds - ReadMarginMs, 500, MaxReadMs);

    /// <summary>
    /// Waits up to timeoutMs. On timeout it logs, drops the connection and returns fallback while
    /// the worker keeps running. Exceptions other than a timeout reach the caller.
    /// </summary>
    private async Task<T> WithTimeout<T>(Task<T> worker, string timeoutMessage, T fallback, int timeoutMs = DefaultTimeoutMs)
    {
        try
        {
            return await worker.WaitAsync(TimeSpan.FromMilliseconds(timeoutMs));
        }
        catch (TimeoutException)
        {
            AddLog(LogDirection.Error, timeoutMessage);
            DropConnection();
            return fallback;
        }
    }

    /// <summary>
    /// Variant with no result that always uses DefaultTimeoutMs.
    /// </summary>
    private async Task WithTimeout(Task worker, string timeoutMessage)
    {
        try
        {
            await worker.WaitAsync(TimeSpan.FromMilliseconds(DefaultTimeoutMs));
        }
        catch (TimeoutException)
        {
            AddLog(LogDirection.Error, timeoutMessage);
            DropConnection();
        }
    }

    /// <summary>
    /// Помечает связь потерянной после ошибки или тайм-аута.
    /// </summary>
    private void DropConnection()
    {
        // Only the first drop logs and raises the event; later calls return at once.
        if (!IsConnected)
            return;

        // _remote and the driver are not closed here; the Disconnect inside the next ConnectAsync
        // closes them.
        IsConnected = false;
        CurrentPortName = string.Empty;
        _currentPort = null;
        AddLog(LogDirection.Info, "Связь с принтером потеряна");
        ConnectionStateChanged?.Invoke();
    }

    /// <summary>
    /// Reads whatever the printer sends without sending anything first: six idle reads within
    /// DefaultTimeoutMs. Unlike QueryAsync, silence or a read error leaves the connection up; only
    /// a timeout drops it.
    /// </summary>
    public Task<string> ReadRawAsync()
    {
        return WithTimeout(Task.Run(() =>
        {
            var stopwatch = Stopwatch.StartNew();

            if (!EnsureConnected())
                return string.Empty;
            if (!TryEnterDriver("Чтение ответа"))
                return string.Empty;

            try
            {
                string result = TransportRead(
                    6,
                    ReadBudget(DefaultTimeoutMs, stopwatch));
                if (!string.IsNullOrWhiteSpace(result))
                    AddLog(LogDirection.Received, Compact(result));
                return result;
            }
            catch (Exception exception)
            {
                AddLog(LogDirection.Error, $"Ошибка чтения: {exception.Message}");
                return string.Empty;
            }
            finally
            {
                _io.Release();
            }
        }), "Принтер не отвечает", string.Empty, DefaultTimeoutMs);
    }

    /// <summary>Загрузка прошивки только по прямому кабелю — не по сети и не по Bluetooth.</summary>
    public Task<int> DownloadFirmwareAsync(string fileName)
    {
        // Firmware is uploaded only through the driver's own download call, so a remote link is
        // refused.
        return Task.Run(() =>
        {
            if (!EnsureConnected())
                return 0;

            // A non-null _remote here marks a remote link.
            if (_remote != null)
            {
                AddLog(LogDirection.Error,
                    "Прошивку можно загрузить только по USB или COM — подключите принтер кабелем");
                return 0;
            }

            if (!TryEnterDriver("Загрузка прошивки"))
                return 0;

            try
            {
                AddLog(LogDirection.Sent, $"Прошивка из файла: {Path.GetFileName(fileName)}");
                // The driver's code is returned unchanged; 0 is also what this method returns for
                // every refusal or error.
                int code = _printer.DownloadFirmware(fileName);
                AddLog(LogDirection.Info, $"Код загрузки прошивки: {code}");
                return code;
            }
            catch (Exception exception)
            {
                AddLog(LogDirection.Error, $"Ошибка загрузки прошивки: {exception.Message}");
                return 0;
            }
            finally
            {
                _io.Release();
            }
        });
    }

    public void ClearLog()
    {
        Log.Clear();
    }

    /// <summary>
    /// Проверяет, что драйвер загружается, и возвращает версию DLL.
    /// </summary>
    public string ProbeDriver()
    {
        // Takes the lock so the version call does not interleave with other driver use.
        if (!TryEnterDriver("Проверка драйвера"))
            return string.Empty;

        try
        {
            return _printer.GetDllVersion();
        }
        catch (Exception exception)
        {
            AddLog(LogDirection.Error, $"Не удалось загрузить драйвер Ezio64.dll: {exception.Message}");
            return string.Empty;
        }
        finally
        {
            _io.Release();
        }
    }

    #endregion

    #region Вспомогательное

    /// <summary>
    /// Logs an error each time there is no connection, so callers can simply return.
    /// </summary>
    private bool EnsureConnected()
    {
        if (IsConnected)
            return true;

        AddLog(LogDirection.Error, "Нет подключения к принтеру");
        return false;
    }

    public void AddLog(LogDirection direction, string text)
    {
        // Log is modified only on the UI thread. From a worker thread the add is posted, so that
        // entry appears later than entries added directly on the UI thread.
        if (Dispatcher.UIThread.CheckAccess())
        {
            Log.Add(new LogEntry
            {
                Direction = direction,
                Text = text
            });
            return;
        }

        Dispatcher.UIThread.Post(() => Log.Add(new LogEntry
        {
            Direction = direction,
            Text = text
        }));
    }

    /// <summary>
    /// Example: a 5000-character reply is logged as its first 4000 characters followed by a space
    /// and an ellipsis.
    /// </summary>
    private static string Compact(string text)
    {
        string trimmed = text.Trim();
        return trimmed.Length <= 4000 ? trimmed : trimmed[..4000] + " …";
    }

    /// <summary>
    /// Reads COM names from the values of the SERIALCOMM device map. A missing key gives an empty
    /// list, and a registry error returns the names read so far.
    /// </summary>
    private static IEnumerable<string> ReadSerialPortsFromRegistry()
    {
        var ports = new List<string>();
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
            if (key == null)
                return ports;

            foreach (string valueName in key.GetValueNames())
            {
                string? port = key.GetValue(valueName)?.ToString();
                if (!string.IsNullOrWhiteSpace(port))
                    ports.Add(port);
            }
        }
        catch (Exception)
        {
            // ignore
        }

        return ports;
    }

    /// <summary>LPT-порты системы (LPT1, LPT2, …).</summary>
    private static IEnumerable<string> ReadParallelPortsFromRegistry()
    {
        // Same pattern as the serial reader, applied to the PARALLELPORT device map.
        var ports = new List<string>();
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\PARALLELPORT");
            if (key == null)
                return ports;

            foreach (string valueName in key.GetValueNames())
            {
                string? port = key.GetValue(valueName)?.ToString();
                if (!string.IsNullOrWhiteSpace(port))
                    ports.Add(port);
            }
        }
        catch (Exception)
        {
            // ignore
        }

        return ports;
    }

    #endregion
}
