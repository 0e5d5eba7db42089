// Stand-in for a GODEX label printer (a device that isn't here): the command line that starts it.
// Usage: StandInPrinter [--host 127.0.0.1] [--port 9100] [--http PORT]
using System.Net;
using WelbeFen.Stubs;

string host = "127.0.0.1";
int port = 9100;
int? http = null;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--host": host = args[i + 1]; break;
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--http": http = int.Parse(args[i + 1]); break;
        default: Console.Error.WriteLine($"unknown option {args[i]}"); return 2;
    }
}

using var printer = new StandInPrinter(IPAddress.Parse(host), port, http);
Console.WriteLine($"Stand-in printer on {host}:{printer.Port}" + (http is null ? "" : $", HTTP on {printer.HttpPort}"));
await Task.Delay(Timeout.Infinite);
return 0;
