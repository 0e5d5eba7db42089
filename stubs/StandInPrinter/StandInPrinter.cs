// Stand-in for a GODEX label printer (a device that isn't here). It speaks EZPL over TCP, commands
// separated by CR LF, to any number of clients at once, and keeps one printer's state for all of
// them: it takes the settings it is sent and answers the queries from that state, in the formats
// that the program's ConfigParserService reads. A command it doesn't know gets no answer.
// With an HTTP port it also answers any GET with a page whose banner holds "GODEX".
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace WelbeFen.Stubs;

public sealed class StandInPrinter : IDisposable
{
    public const string Model = "G530";
    public const string Firmware = "V1.002";
    public const string SerialNumber = "19F0A2B3C4";

    private readonly object _gate = new();
    private readonly TcpListener _listener;
    private readonly TcpListener? _http;
    private readonly CancellationTokenSource _stop = new();
    private readonly List<string> _received = new();
    private readonly string _host;
    private bool _inForm;
    private int _copies = 1;

    public StandInPrinter(IPAddress address, int port = 9100, int? httpPort = null)
    {
        _host = address.ToString();
        _listener = new TcpListener(address, port);
        _listener.Start();
        Defaults();
        _ = AcceptAsync(_listener, ServeAsync);
        if (httpPort is { } http)
        {
            _http = new TcpListener(address, http);
            _http.Start();
            _ = AcceptAsync(_http, ServeHttpAsync);
        }
    }

    public string Host => _host;
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    public int HttpPort => _http is null ? 0 : ((IPEndPoint)_http.LocalEndpoint).Port;

    // Settings, as the printer keeps them.
    public int Speed { get; private set; }
    public int Darkness { get; private set; }
    public int WidthMm { get; private set; }
    public int LengthMm { get; private set; }
    public int GapMm { get; private set; }
    public double StopMm { get; private set; }
    public int Sensor { get; private set; }
    public bool ThermalTransfer { get; private set; }
    public int OffsetX { get; private set; }
    public int OffsetY { get; private set; }
    public int FieldOffset { get; private set; }
    public bool Dhcp { get; private set; }
    public string Ip { get; private set; } = string.Empty;
    public string Mask { get; private set; } = string.Empty;
    public string Gateway { get; private set; } = string.Empty;
    public int NetPort { get; private set; }

    // State and counters.
    public bool Paused { get; private set; }
    public bool DumpMode { get; private set; }
    public bool Buzzer { get; private set; }
    public bool Calibrated { get; private set; }
    public int Jobs { get; private set; }
    public int Labels { get; private set; } = 5400;
    public int Cuts { get; private set; } = 120;
    public long PrintedMm { get; private set; } = 135_000;
    public int Restarts { get; private set; }

    /// <summary>Every command line received, in order.</summary>
    public IReadOnlyList<string> Received
    {
        get { lock (_gate) return _received.ToList(); }
    }

    private void Defaults()
    {
        Speed = 4;
        Darkness = 10;
        WidthMm = 50;
        LengthMm = 30;
        GapMm = 3;
        StopMm = 0;
        Sensor = 1;
        ThermalTransfer = true;
        OffsetX = OffsetY = FieldOffset = 0;
        Dhcp = true;
        Ip = _host;
        Mask = "255.255.255.0";
        Gateway = Regex.Replace(_host, @"\.\d+$", ".254");
        NetPort = Port;
    }

    private async Task AcceptAsync(TcpListener listener, Func<TcpClient, Task> serve)
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(_stop.Token).ConfigureAwait(false);
            }
            catch (Exception)
            {
                return;
            }
            _ = Task.Run(() => serve(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            var buffer = new byte[4096];
            var line = new StringBuilder();
            try
            {
                int n;
                while ((n = await stream.ReadAsync(buffer, _stop.Token)) > 0)
                {
                    foreach (char c in Encoding.Latin1.GetString(buffer, 0, n))
                    {
                        if (c != '\n')
                        {
                            line.Append(c);
                            continue;
                        }
                        string reply = Handle(line.ToString().Trim('\r', ' ', '\0'));
                        line.Clear();
                        if (reply.Length > 0)
                            await stream.WriteAsync(Encoding.Latin1.GetBytes(reply + "\r\n"), _stop.Token);
                    }
                }
            }
            catch (Exception)
            {
                // the client went away or the printer is switched off
            }
        }
    }

    private async Task ServeHttpAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                await stream.ReadAsync(new byte[4096], _stop.Token);
                string page = $"<html><head><title>GODEX {Model}</title></head><body>GODEX {Model} {Firmware}</body></html>";
                string reply = $"HTTP/1.0 200 OK\r\nServer: GODEX {Model}\r\nContent-Type: text/html\r\n" +
                               $"Content-Length: {page.Length}\r\nConnection: close\r\n\r\n{page}";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(reply), _stop.Token);
            }
            catch (Exception)
            {
                // the client went away
            }
        }
    }

    /// <summary>Runs one command line and returns its answer, or an empty string.</summary>
    public string Handle(string line)
    {
        lock (_gate)
        {
            if (line.Length == 0)
                return string.Empty;
            _received.Add(line);

            // In dump mode only the ~ commands are obeyed; the rest would be printed as text.
            if (DumpMode && line[0] != '~')
                return string.Empty;

            // A real printer lays out and prints the lines between ^L and E. This stub ignores
            // them and only counts the job: it adds the ^P copy count to Labels and copies ×
            // (LengthMm + GapMm) to PrintedMm. For example, 2 copies of a 30 mm label with a 3 mm
            // gap add 66.
            if (_inForm)
            {
                if (line == "E")
                {
                    _inForm = false;
                    Labels += _copies;
                    PrintedMm += _copies * (LengthMm + GapMm);
                    _copies = 1;
                }
                return string.Empty;
            }

            Match m;
            switch (line)
            {
                case "~S,CHECK":
                    return (Paused ? "20" : "00") + "," + Jobs.ToString("D5", CultureInfo.InvariantCulture);
                case "^XGET,CONFIG":
                    return Config();
                case "^NS":
                    return $"^NS{(Dhcp ? "D" : "P")},{Ip},{Mask},{Gateway},,,,,{NetPort}";
                case "^XGET,PRINTINFO":
                    return $"Cutter Counter : {Cuts}\r\nLabel Count : {Labels}\r\nPrint Length(m) : {PrintedMm / 1000}";
                case "^XGET,TPHRESISTANCE":
                    return HeadResistance();
                case "^XGET,SENSORSTATUS":
                    return SensorStatus();
                case "^L":
                    _inForm = true;
                    break;
                case "^AT":
                case "^AD":
                    ThermalTransfer = line == "^AT";
                    break;
                case "~S,FEED":
                    DumpMode = false;
                    PrintedMm += LengthMm + GapMm;
                    break;
                case "~S,SENSOR":
                    Calibrated = true;
                    break;
                case "~S,CSENSOR":
                    Calibrated = false;
                    break;
                case "~S,BUFCLR":
                    Jobs = 0;
                    break;
                case "~S,DUMP":
                    DumpMode = true;
                    break;
                case "~S,PAUSE":
                    Paused = true;
                    break;
                case "~S,CANCEL":
                    Paused = false;
                    break;
                case "~V":
                case "~T":
                    PrintedMm += LengthMm + GapMm;
                    break;
                case "~Z":
                    Restarts++;
                    Paused = DumpMode = Buzzer = false;
                    Jobs = 0;
                    break;
                case "^Z":
                    Defaults();
                    Calibrated = false;
                    break;
                default:
                    if ((m = Regex.Match(line, @"^\^P(\d+)$")).Success)
                        _copies = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                    else if ((m = Regex.Match(line, @"^\^([SHW])(\d+)$")).Success)
                        SetNumber(m.Groups[1].Value[0], int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
                    else if ((m = Regex.Match(line, @"^\^Q(\d+),(\d+)$")).Success)
                        (LengthMm, GapMm) = (int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
                    else if ((m = Regex.Match(line, @"^\^E(\d+(?:\.\d+)?)$")).Success)
                        StopMm = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                    else if ((m = Regex.Match(line, @"^\^G([0-2])$")).Success)
                        Sensor = m.Groups[1].Value[0] - '0';
                    else if ((m = Regex.Match(line, @"^~S,OFFSET([XY]),([+-]?\d+)$")).Success)
                        SetOffset(m.Groups[1].Value == "X", int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
                    else if ((m = Regex.Match(line, @"^~Q([+-]?\d+)$")).Success)
                        FieldOffset = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                    else if ((m = Regex.Match(line, @"^\^NS([DP]),([\d.]+),([\d.]+),([\d.]+),,,,,(\d+)$")).Success)
                        SetNetwork(m);
                    else if ((m = Regex.Match(line, @"^\^XSET,BUZZER,([01])$")).Success)
                        Buzzer = m.Groups[1].Value == "1";
                    else if (line == "^XSETCUT,DOCUTTING,1")
                        Cuts++;
                    break;
            }
            return string.Empty;
        }
    }

    private void SetNumber(char key, int value)
    {
        switch (key)
        {
            case 'S': Speed = value; break;
            case 'H': Darkness = value; break;
            default: WidthMm = value; break;
        }
    }

    private void SetOffset(bool x, int value)
    {
        if (x) OffsetX = value;
        else OffsetY = value;
    }

    private void SetNetwork(Match m)
    {
        Dhcp = m.Groups[1].Value == "D";
        Ip = m.Groups[2].Value;
        Mask = m.Groups[3].Value;
        Gateway = m.Groups[4].Value;
        NetPort = int.Parse(m.Groups[5].Value, CultureInfo.InvariantCulture);
    }

    private string Config()
    {
        string stop = StopMm.ToString("0.#", CultureInfo.InvariantCulture);
        // The MAC address, the memory counts and the free memory are fixed text in this stub,
        // whereas a real printer reports what it actually holds.
        return string.Join("\r\n",
            $"{Model} {Firmware}",
            $"USB S/N : {SerialNumber}",
            "MAC : 00:1D:9A:0C:21:7F",
            $"DHCP : {(Dhcp ? "Enable" : "Disable")}",
            $"IP : {Ip}",
            $"SUB-MASK : {Mask}",
            $"GATEWAY : {Gateway}",
            $"^S{Speed}^H{Darkness}^W{WidthMm}^E{stop}^R0^Q{LengthMm},{GapMm}^G{Sensor}~Q{FieldOffset:+0;-0;+0}",
            $"OPTION : {(ThermalTransfer ? "^AT" : "^AD")}",
            $"OFFSET X : {OffsetX:+0;-0;+0}",
            $"OFFSET Y : {OffsetY:+0;-0;+0}",
            "0002 FORM(S) IN MEMORY",
            "0001 GRAPHIC(S) IN MEMORY",
            "0025 FONT(S) IN MEMORY",
            "0000 ASIAN FONT(S) IN MEMORY",
            "0000 DATABASE(S) IN MEMORY",
            "0000 TTF(S) IN MEMORY",
            "2048 KB FREE MEMORY");
    }

    /// <summary>Resistance of each of the head's 64 dots: dots 17 and 50 are dead, dot 42 is weak.</summary>
    private static string HeadResistance()
    {
        return string.Join("\r\n", Enumerable.Range(0, 64).Select(i =>
            $"R{i} = {(i is 17 or 50 ? 0 : i == 42 ? 520 : 1000 + i * 37 % 50)}"));
    }

    private string SensorStatus()
    {
        string kind = Sensor switch { 0 => "REFLECTIVE", 1 => "SEE-THROUGH", _ => "AUTO" };
        string level = Calibrated ? (Sensor == 0 ? "MARK LEVEL : 2.64V" : "GAP LEVEL : 2.10V") : "NOT CALIBRATED";
        return $"SENSOR : {kind}\r\n{level}\r\nMEDIA LEVEL : 0.45V";
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
        _http?.Stop();
    }
}
