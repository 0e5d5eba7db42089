namespace WelbeFen.API;

/// <summary>
/// Прямой канал к принтеру мимо драйвера: команда уходит строкой, ответ собирается
/// до тишины длиной idleReads шагов или до maxTotalMs.
/// </summary>
public interface IPrinterTransport : IDisposable
{
    void Send(string command);

    string Read(int idleReads = 6, int maxTotalMs = 40000);
}
