/*
 * Main window shell that builds the five section pages, wires their navigation, picker and refresh
 * commands to itself, and exposes the header, status chip, port picker and toast to the view.
 * Control starts in the constructor, which subscribes to the connection service's state event and
 * starts an automatic connect. Connecting, reconnecting and the status and config polls all go
 * through RunRefreshAsync, which keeps at most one poll running at a time in _refreshing. Every
 * printer result is copied both into this view model's header properties and into the section
 * pages. Toasts and connection updates raised on other threads are posted to the Avalonia UI
 * thread first.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Threading.Tasks;
using Avalonia.Threading;
using WelbeFen.Models;
using WelbeFen.Service;
using ReactiveUI;

namespace WelbeFen.ViewModels;

public class MainWindowViewModel : ViewModelBase
{
    private object _currentPage;
    private NavItem _selectedNav;
    private bool _isPickerOpen;
    private bool _isLoading;
    private bool _isScanning;
    private bool _statusIsOk;
    private bool _isToastVisible;
    /// <summary>
    /// Poll that is still running; RunRefreshAsync hands it to every caller until RefreshCoreAsync
    /// clears it.
    /// </summary>
    private Task _refreshing;
    /// <summary>
    /// Timer of the toast now on screen, kept so a newer toast can stop it before it hides the
    /// newer text.
    /// </summary>
    private DispatcherTimer _toastTimer;
    private PortInfo _selectedPort;
    private string _loadingText = "Подключение…";
    private bool _isOutputVisible = true;
    private bool _isBusyPicker;
    private string _statusCode = string.Empty;
    private string _statusDescription = "Принтер не подключён";
    private string _deviceSummary = "—";
    private string _printerName = string.Empty;
    private string _printerDetail = "—";
    private string _printerSerial = "—";
    private string _toastText = string.Empty;
    private string _manualHost = string.Empty;

    public ObservableCollection<PortInfo> Ports { get; } = new();

    // --- shell ---
    public PrinterConnectionService Printer { get; }
    public DialogService Dialogs { get; }
    public PrinterViewModel PrinterPage { get; }
    public DiagnosticsViewModel Diagnostics { get; }
    public CalibrationViewModel Calibration { get; }
    public SettingsViewModel Settings { get; }
    public ConsoleViewModel Console { get; }
    /// <summary>
    /// Builds a new array on every read, so the constructor reads it once into a local.
    /// </summary>
    private SectionViewModel[] AllPages => new SectionViewModel[] { PrinterPage, Diagnostics, Calibration, Settings, Console };
    public NavItem[] Nav { get; }
    public object CurrentPage { get => _currentPage; private set => this.RaiseAndSetIfChanged(ref _currentPage, value); }
    /// <summary>
    /// CurrentPage is assigned even when the same item is chosen again, and a null item leaves the
    /// page as it is.
    /// </summary>
    public NavItem SelectedNav { get => _selectedNav; set { this.RaiseAndSetIfChanged(ref _selectedNav, value); if (value != null) CurrentPage = value.Page; } }
    public bool IsPickerOpen { get => _isPickerOpen; private set => this.RaiseAndSetIfChanged(ref _isPickerOpen, value); }
    public bool IsOutputVisible { get => _isOutputVisible; set => this.RaiseAndSetIfChanged(ref _isOutputVisible, value); }
    public bool IsLoading { get => _isLoading; private set => this.RaiseAndSetIfChanged(ref _isLoading, value); }
    public string LoadingText { get => _loadingText; private set => this.RaiseAndSetIfChanged(ref _loadingText, value); }
    public bool IsScanning { get => _isScanning; private set => this.RaiseAndSetIfChanged(ref _isScanning, value); }
    /// <summary>
    /// Computed, so it gets no change event of its own; the scan code and the
    /// Ports.CollectionChanged handler raise it by hand.
    /// </summary>
    public bool HasNoPorts => !IsScanning && Ports.Count == 0;
    /// <summary>
    /// Moves the IsSelected mark from the previous port to the new one, so at most one port in the
    /// list shows as selected through this setter.
    /// </summary>
    public PortInfo SelectedPort { get => _selectedPort; set { var prev = _selectedPort; this.RaiseAndSetIfChanged(ref _selectedPort, value); if (prev != null) prev.IsSelected = false; if (value != null) value.IsSelected = true; this.RaisePropertyChanged(nameof(CanConnect)); } }
    public void SelectPort(PortInfo port) => SelectedPort = port;
    /// <summary>
    /// Connecting is blocked while a scan or an address probe holds IsBusyPicker.
    /// </summary>
    public bool CanConnect => SelectedPort != null && !IsBusyPicker;
    private bool IsBusyPicker { get => _isBusyPicker; set { this.RaiseAndSetIfChanged(ref _isBusyPicker, value); this.RaisePropertyChanged(nameof(CanConnect)); } }

    // --- header ---
    public bool IsConnected => Printer.IsConnected;
    public string ConnectionLabel => IsConnected ? "Подключено" : "Не подключено";
    public string NetworkAddressText => HasNetworkAddress ? "IP " + Printer.NetworkAddress : string.Empty;
    public bool HasNetworkAddress => Printer.NetworkAddress.Length > 0;

    public string StatusCode { get => _statusCode; private set { this.RaiseAndSetIfChanged(ref _statusCode, value); this.RaisePropertyChanged(nameof(HasStatus)); } }
    public string StatusDescription { get => _statusDescription; private set { this.RaiseAndSetIfChanged(ref _statusDescription, value); this.RaisePropertyChanged(nameof(ChipText)); } }
    public bool StatusIsOk { get => _statusIsOk; private set => this.RaiseAndSetIfChanged(ref _statusIsOk, value); }
    public bool HasStatus => StatusCode.Length > 0;
    /// <summary>
    /// Three states: disconnected, connected with no status code yet, or connected with the parsed
    /// description.
    /// </summary>
    public string ChipText => IsConnected
        ? (StatusCode.Length > 0 ? StatusDescription : "Принтер подключён")
        : "Принтер не подключён";
    public string DeviceSummary { get => _deviceSummary; private set => this.RaiseAndSetIfChanged(ref _deviceSummary, value); }
    public string PrinterName { get => _printerName; private set => this.RaiseAndSetIfChanged(ref _printerName, value); }
    public string PrinterSerial { get => _printerSerial; private set => this.RaiseAndSetIfChanged(ref _printerSerial, value); }
    public string PrinterDetail { get => _printerDetail; private set => this.RaiseAndSetIfChanged(ref _printerDetail, value); }
    public string ToastText { get => _toastText; private set => this.RaiseAndSetIfChanged(ref _toastText, value); }
    public bool IsToastVisible { get => _isToastVisible; private set => this.RaiseAndSetIfChanged(ref _isToastVisible, value); }

    // --- commands ---
    public ReactiveCommand<Unit, Unit> OpenPickerCommand { get; }
    public ReactiveCommand<Unit, Unit> ClosePickerCommand { get; }
    public ReactiveCommand<Unit, Unit> ConfirmPickerCommand { get; }
    public ReactiveCommand<Unit, Unit> ScanPortsCommand { get; }
    public ReactiveCommand<Unit, Unit> AddNetworkPrinterCommand { get; }
    public ReactiveCommand<PortInfo, Unit> SelectPortCommand { get; }
    public ReactiveCommand<Unit, Unit> DisconnectCommand { get; }
    public ReactiveCommand<Unit, Unit> RefreshStatusCommand { get; }
    public ReactiveCommand<object, object> NavigateCommand { get; }

    public MainWindowViewModel(PrinterConnectionService printer, DialogService dialogs)
    {
        Printer = printer;
        Dialogs = dialogs;
        PrinterPage = new PrinterViewModel(printer, dialogs);
        Diagnostics = new DiagnosticsViewModel(printer, dialogs);
        Calibration = new CalibrationViewModel(printer, dialogs);
        Settings = new SettingsViewModel(printer, dialogs);
        Console = new ConsoleViewModel(printer, dialogs);
        var pages = AllPages;
        // Each page gets a callback into Navigate, so a page can switch the shell to another page.
        foreach (var p in pages) p.AttachNavigation(page => Navigate(page));
        OpenPickerCommand = ReactiveCommand.CreateFromTask(() => { OpenPicker(); return Task.CompletedTask; });
        // Every page reuses the one shell picker command, so opening the picker from any page
        // behaves the same.
        foreach (var p in pages) p.ShellOpenPickerCommand = OpenPickerCommand;
        // The printer page gets the page list before its tiles are built.
        PrinterPage.SetPages(pages);
        PrinterPage.BuildTiles();
        PrinterPage.RequestNavigation = page => Navigate(page);
        Nav = new[]
        {
            new NavItem { Title = "Принтер", IconKey = "IconPrinter", Page = PrinterPage },
            new NavItem { Title = "Диагностика", IconKey = "IconGauge", Page = Diagnostics },
            new NavItem { Title = "Калибровка", IconKey = "IconTarget", Page = Calibration },
            new NavItem { Title = "Настройки", IconKey = "IconSliders", Page = Settings },
            new NavItem { Title = "Консоль", IconKey = "IconTerminal", Page = Console }
        };
        NavigateCommand = ReactiveCommand.Create<object, object>(page => { Navigate(page); return page; });
        ClosePickerCommand = ReactiveCommand.CreateFromTask(() => { ClosePicker(); return Task.CompletedTask; });
        ConfirmPickerCommand = ReactiveCommand.CreateFromTask(ConfirmPickerAsync);
        ScanPortsCommand = ReactiveCommand.CreateFromTask(ScanPortsAsync);
        AddNetworkPrinterCommand = ReactiveCommand.CreateFromTask(AddNetworkPrinterAsync);
        SelectPortCommand = ReactiveCommand.Create<PortInfo>(port => SelectedPort = port);
        DisconnectCommand = ReactiveCommand.CreateFromTask(DisconnectAsync);
        RefreshStatusCommand = ReactiveCommand.CreateFromTask(() => RefreshAllAsync());

        // A separate command instance for the pages; it and RefreshStatusCommand both end in
        // RefreshAllAsync, so they share the single running poll.
        var refresh = ReactiveCommand.CreateFromTask(() => RefreshAllAsync());
        foreach (var p in pages) p.ShellRefreshCommand = refresh;

        // On connect this handler starts a full poll, and on disconnect it clears the status
        // fields.
        Printer.ConnectionStateChanged += () =>
        {
            void Update()
            {
                this.RaisePropertyChanged(nameof(IsConnected));
                this.RaisePropertyChanged(nameof(ConnectionLabel));
                this.RaisePropertyChanged(nameof(NetworkAddressText));
                this.RaisePropertyChanged(nameof(HasNetworkAddress));
                this.RaisePropertyChanged(nameof(PrinterName));
                this.RaisePropertyChanged(nameof(PrinterSerial));
                if (printer.IsConnected) _ = RefreshAllAsync(); else ResetStatus();
            }
            // The service can raise the event off the UI thread, for example from the Task.Run in
            // DisconnectAsync, so bound properties are changed only on the UI thread.
            if (Dispatcher.UIThread.CheckAccess()) Update();
            else Dispatcher.UIThread.Post(Update);
        };
        Ports.CollectionChanged += (_, _) => this.RaisePropertyChanged(nameof(HasNoPorts));

        // The backing fields are set directly so the SelectedNav setter does not run while the
        // view model is still being built; the first menu item is marked by hand for the same
        // reason.
        _currentPage = PrinterPage;
        _selectedNav = Nav[0];
        Nav[0].IsSelected = true;
        // Started last, after the state handler is attached, and not awaited; AutoConnect catches
        // its own errors.
        _ = AutoConnect();
    }

    /// <summary>
    /// Runs once at start-up behind the loading overlay: connects to the first printer found, makes
    /// sure the picker list holds that port, then reads status and config before hiding the
    /// overlay.
    /// </summary>
    private async Task AutoConnect()
    {
        IsLoading = true;
        LoadingText = "Поиск принтера…";
        try
        {
            var port = await Printer.ConnectFirstAvailableAsync();
            if (port is null)
            {
                LoadingText = "Принтер не найден";
                ShowToast("Принтер не найден");
                return;
            }

            SelectedPort = port;
            // If the port is not already in the list, the list is replaced with just this port
            // rather than added to.
            if (!Ports.Contains(port)) { Ports.Clear(); Ports.Add(port); }
            LoadingText = "Получение данных принтера…";
            // Status and config are awaited so the overlay stays until they arrive; the mileage
            // read runs on without blocking the overlay.
            await RefreshEssentialAsync();
            _ = RefreshMileageAsync();
            ShowToast("Подключено: " + port.Detail);
        }
        catch (Exception ex)
        {
            Printer.AddLog(LogDirection.Error, "Ошибка поиска принтера: " + ex.Message);
            ShowToast("Принтер не найден");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Полный опрос: статус, конфигурация и пробег.</summary>
    private Task RefreshAllAsync() => RunRefreshAsync(includeMileage: true);

    /// <summary>Обычный опрос: без пробега.</summary>
    private Task RefreshEssentialAsync() => RunRefreshAsync(includeMileage: false);

    /// <summary>
    /// Deduplicates polls: a second call while one runs gets the running task and its own
    /// includeMileage is ignored, so an essential call joining a full poll also waits for mileage.
    /// </summary>
    private Task RunRefreshAsync(bool includeMileage)
    {
        if (_refreshing != null)
            return _refreshing;
        _refreshing = RefreshCoreAsync(includeMileage);
        return _refreshing;
    }

    /// <summary>
    /// Reconnects first if needed, then polls status and config; errors are logged and shown as a
    /// toast instead of being thrown to the command.
    /// </summary>
    private async Task RefreshCoreAsync(bool includeMileage)
    {
        try
        {
            if (!IsConnected)
            {
                LoadingText = "Переподключение…";
                var port = await Printer.ConnectFirstAvailableAsync();
                if (port is null)
                {
                    ShowToast("Принтер не найден");
                    return;
                }
                SelectedPort = port;
                ShowToast("Подключено: " + port.Detail);
            }

            await RefreshAllGuardedAsync();
        }
        catch (Exception ex)
        {
            Printer.AddLog(LogDirection.Error, "Ошибка опроса принтера: " + ex.Message);
            ShowToast("Принтер не ответил");
        }
        finally
        {
            // Cleared before the mileage read, so a new poll can start while mileage is still
            // being read.
            _refreshing = null;
        }

        // Mileage runs after the guarded part, so a failed status poll does not stop it;
        // RefreshMileageAsync catches its own errors.
        if (includeMileage)
            await RefreshMileageAsync();
    }

    /// <summary>
    /// Queries status, then config, then network settings for a network connection, and pushes each
    /// result into the header and the pages.
    /// </summary>
    private async Task RefreshAllGuardedAsync()
    {
        if (!IsConnected)
        {
            ResetStatus();
            return;
        }

        var statusResponse = await Printer.QueryAsync(PrinterCommands.GetStatus, true, 2, 12000, true);
        var (code, description, ready) = ConfigParserService.ParseStatus(statusResponse);
        StatusCode = code;
        // An empty parsed code means no usable answer, so the fixed "no answer" text is shown
        // instead of the parsed description.
        StatusDescription = code.Length > 0 ? description : "Принтер не ответил";
        StatusIsOk = PrinterStatusCodes.IsReady(code);
        // The connection can drop during the status query; the rest of the poll is skipped then.
        if (!IsConnected)
            return;

        PrinterPage.ApplyStatus(code, StatusIsOk, ready);
        Diagnostics.ApplyStatus(code, StatusDescription, StatusIsOk);

        var configText = await Printer.QueryAsync(PrinterCommands.GetConfig, false);
        var config = ConfigParserService.ParseConfig(configText);
        // An empty config leaves the previous header values and page config as they were.
        if (!config.IsEmpty)
        {
            DeviceSummary = (config.Model + " " + config.FirmwareVersion).Trim();
            PrinterName = config.Model;
            PrinterSerial = string.IsNullOrWhiteSpace(config.SerialNumber) ? "—" : config.SerialNumber;
            // A serial connection shows its port settings; otherwise the MAC address from the
            // config is shown.
            PrinterDetail = config.SerialPortSettings.Length > 0 ? "COM " + config.SerialPortSettings : config.MacAddress;
            PrinterPage.ApplyConfig(config);
            Settings.ApplyConfig(config);
        }

        if (Printer.IsNetworkConnection)
            await Settings.LoadNetworkAsync();

        // ChipText depends on IsConnected and StatusCode, so it is raised again once the whole
        // poll is done.
        this.RaisePropertyChanged(nameof(ChipText));
    }

    /// <summary>
    /// Reads mileage and hands it to both pages; a failure is only logged, with no toast.
    /// </summary>
    private async Task RefreshMileageAsync()
    {
        try
        {
            var mileage = await Printer.QueryMileageAsync();
            PrinterPage.ApplyMileage(mileage);
            Diagnostics.ApplyMileage(mileage);
        }
        catch (Exception ex)
        {
            Printer.AddLog(LogDirection.Error, "Ошибка чтения пробега: " + ex.Message);
        }
    }
    
    // --- Page switching ---
    public void Navigate(object page)
    {
        CurrentPage = page;
        foreach (var item in Nav) item.IsSelected = item.Page == page;
        // If the page is not in the side menu, the previous menu item stays selected and its page
        // is not shown again. The SelectedNav setter assigns CurrentPage again with the same page.
        var nav = Nav.FirstOrDefault(n => n.Page == page);
        if (nav != null) SelectedNav = nav;
    }

    // --- Picker ---
    public void OpenPicker()
    {
        IsPickerOpen = true;
        // Opening the picker scans by itself only the first time, when the list is empty and no
        // scan is running.
        if (Ports.Count == 0 && !IsScanning) _ = ScanPortsAsync();
    }
    private void ClosePicker() => IsPickerOpen = false;

    private async Task ScanPortsAsync()
    {
        // IsBusyPicker keeps a scan and an address probe from running at the same time.
        if (IsBusyPicker) return;
        IsBusyPicker = true;
        IsScanning = true;
        this.RaisePropertyChanged(nameof(HasNoPorts));
        try
        {
            var found = await Printer.DiscoverPortsAsync();
            Ports.Clear();
            foreach (var port in found)
                Ports.Add(port);
            // An existing selection is kept as it is; only an empty selection takes the first port
            // found.
            if (SelectedPort is null && Ports.Count > 0)
                SelectedPort = Ports[0];

            var verified = found.Count(p => p.IsVerified);
            // Example: 3 ports found, 2 verified, gives a count of 2 plus 1 not confirmed; with 3
            // of 3 verified only the count is shown.
            ShowToast(found.Count == 0
                ? "Принтеры не найдены"
                : verified == found.Count
                    ? $"Найдено принтеров: {verified}"
                    : $"Найдено принтеров: {verified}, не подтверждено: {found.Count - verified}");
        }
        catch (Exception ex)
        {
            ShowToast("Ошибка сканирования: " + ex.Message);
        }
        finally
        {
            IsBusyPicker = false;
            IsScanning = false;
            this.RaisePropertyChanged(nameof(HasNoPorts));
        }
    }

    /// <summary>Текст поля <c>IP_ или IP_:ПОРТ</c> в пикере подключения.</summary>
    public string ManualHost
    {
        get => _manualHost;
        set => this.RaiseAndSetIfChanged(ref _manualHost, value);
    }

    /// <summary>
    /// Проверяет введённый адрес как принтер GODEX и добавляет его в список.
    /// Подключение происходит уже выбранным способом — кнопкой «Подключить».
    /// </summary>
    private async Task AddNetworkPrinterAsync()
    {
        if (IsBusyPicker) return;
        if (!TryParseHost(ManualHost, out var host, out var tcpPort))
        {
            ShowToast("Введите IP-адрес принтера, например 192.168.1.50");
            return;
        }

        // Set only after the address parsed, so a bad entry never blocks the picker.
        IsBusyPicker = true;
        try
        {
            PortInfo found;
            try
            {
                found = await Printer.ProbeNetworkPrinterAsync(host, tcpPort);
                if (found is null)
                {
                    ShowToast($"{host}:{tcpPort} не отвечает");
                    return;
                }

                // A port already listed as the same device is removed first, so the probed entry
                // is not listed twice and goes to the top.
                var existing = Ports.FirstOrDefault(p => p.SameDevice(found));
                if (existing != null)
                    Ports.Remove(existing);

                Ports.Insert(0, found);
                SelectedPort = found;
                // The input box is cleared only when the probe got an answer, so an address that
                // failed stays for editing.
                ManualHost = string.Empty;
                ShowToast(found.IsVerified
                    ? "Найден: " + found.Name
                    : $"{host}:{tcpPort} доступен, но не ответил как принтер GODEX");
            }
            catch (Exception ex)
            {
                ShowToast("Ошибка проверки адреса: " + ex.Message);
                return;
            }
        }
        finally
        {
            IsBusyPicker = false;
        }
    }

    /// <summary>
    /// Разбирает адрес сетевого принтера: <c>192.168.1.50</c> или <c>192.168.1.50:9100</c>.
    /// Без порта — 9100.
    /// </summary>
    private static bool TryParseHost(string text, out string host, out int port)
    {
        host = string.Empty;
        port = PortInfo.DefaultNetworkPort;

        // Null and surrounding spaces are accepted; an inner space makes the entry invalid.
        var value = (text ?? string.Empty).Trim();
        if (value.Length == 0 || value.Contains(' '))
            return false;

        var separator = value.LastIndexOf(':');
        // Only a single colon not at the start counts as a port separator; text with several
        // colons is kept whole as the host, so an IPv6 address without a port gets the default
        // port.
        if (separator > 0 && value.IndexOf(':') == separator)
        {
            if (!int.TryParse(value[(separator + 1)..], out port) || port is <= 0 or > 65535)
                return false;
            value = value[..separator];
        }

        host = value;
        // The host must be a name or address that Uri.CheckHostName recognises.
        return Uri.CheckHostName(host) != UriHostNameType.Unknown;
    }

    private async Task ConfirmPickerAsync()
    {
        if (SelectedPort is null) { ShowToast("Выберите принтер"); return; }

        var port = SelectedPort;
        // The picker closes before connecting so the loading overlay is visible; the overlay is
        // cleared in the finally block even if ConnectAsync throws.
        IsPickerOpen = false;
        IsLoading = true;
        LoadingText = "Подключение к " + port.Name + "…";
        bool ok;
        try
        {
            // Status is not polled here; the connection state event starts that poll.
            ok = await Printer.ConnectAsync(port);
        }
        finally
        {
            IsLoading = false;
        }

        if (ok)
        {
            ShowToast("Подключено: " + port.Name);
        }
        else
        {
            // Ошибка связи — причина в консоль; пикер сразу открывается заново.
            IsPickerOpen = true;
            ShowToast("Не удалось подключиться — причина в консоли");
        }
    }

    private async Task DisconnectAsync()
    {
        // Disconnect runs on a worker thread, and the state handler posts its UI updates back to
        // the UI thread.
        await Task.Run(Printer.Disconnect);
        ShowToast("Отключено");
    }

    // --- Commands ---
    public Task RefreshStatusAsync() => RefreshAllAsync();

    /// <summary>
    /// Puts the header back to its disconnected values; it does not touch the section pages.
    /// </summary>
    private void ResetStatus()
    {
        StatusCode = string.Empty;
        StatusDescription = "Принтер не подключён";
        StatusIsOk = false;
        DeviceSummary = "—";
        PrinterName = string.Empty;
        PrinterSerial = "—";
        PrinterDetail = "—";
    }

    /// <summary>
    /// A toast can be requested from any thread and is shown on the UI thread. Each call starts its
    /// own timer that hides the toast after 2.5 s, and stops the timer of the toast before it.
    /// </summary>
    public void ShowToast(string text)
    {
        void Show()
        {
            ToastText = text;
            IsToastVisible = true;
            // Stops the previous toast's timer so it cannot hide this newer toast early.
            _toastTimer?.Stop();
            var timer = _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            // Each tick handler stops the timer it was created with, so the toast is hidden once
            // and the timer does not fire again.
            timer.Tick += (_, _) => { timer.Stop(); IsToastVisible = false; };
            timer.Start();
        }
        // Toast properties and the DispatcherTimer are created only on the UI thread.
        if (Dispatcher.UIThread.CheckAccess()) Show();
        else Dispatcher.UIThread.Post(Show);
    }
}
