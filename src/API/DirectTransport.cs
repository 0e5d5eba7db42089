using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;

namespace WelbeFen.API;

/// <summary>
/// Общая основа транспортов с прямым подключением к принтеру: TCP (Ethernet, Wi-Fi)
/// и COM-порт. В отличие от драйвера Windows сюда доходят ответные данные принтера.
/// Команды идут построчно, CR LF.
/// </summary>
public abstract class DirectTransport : IPrinterTransport, IDisposable
{
    /// <summary>Кодировка команд: системная ANSI-кодовая страница, при ошибке — Latin1.</summary>
    protected static readonly Encoding CommandEncoding = ResolveAnsiEncoding();

    /// <summary>Шаг ожидания на одно пустое чтение и минимальный порог тишины.</summary>
    private const int IdleStepMs = 500;
    private const int MinIdleMs = 1000;

    public void Send(string command)
    {
        // CR LF is appended to each command; characters outside the code page are encoded by the
        // encoding's fallback.
        byte[] data = CommandEncoding.GetBytes(command + "\r\n");
        Write(data);
    }

    /// <summary>
    /// Собирает ответ принтера. Ответ может прийти несколькими пакетами, поэтому чтение
    /// ведётся в цикле, пока данные идут, и заканчивается после тишины длительностью
    /// idleReads шагов или по истечении maxTotalMs.
    /// </summary>
    public string Read(int idleReads = 6, int maxTotalMs = 40000)
    {
        // Silence threshold: idleReads 6 gives 3000 ms, while 0 or 1 still gives the 1000 ms
        // minimum.
        int idleMs = Math.Max(MinIdleMs, idleReads * IdleStepMs);
        var response = new StringBuilder();
        var sw = Stopwatch.StartNew();
        // Measured from the start, so a printer that never answers ends the loop after idleMs with
        // an empty string.
        long lastData = 0;
        while (sw.ElapsedMilliseconds < maxTotalMs && sw.ElapsedMilliseconds - lastData < idleMs)
        {
            string chunk;
            try
            {
                chunk = ReadAvailable();
            }
            catch (IOException) when (response.Length > 0)
            {
                // принтер закрыл соединение после ответа — собранного достаточно
                break;
            }

            if (chunk.Length > 0)
            {
                response.Append(chunk);
                lastData = sw.ElapsedMilliseconds;
            }
            else
            {
                // Short pause so an empty buffer is not polled in a busy loop.
                Thread.Sleep(30);
            }
        }

        return response.ToString();
    }

    /// <summary>
    /// Системная кодировка ANSI; если её нет — Latin1.
    /// </summary>
    private static Encoding ResolveAnsiEncoding()
    {
        try
        {
            // Needs the code pages provider because .NET 6 has no ANSI code pages built in; a null
            // result also falls back to Latin1.
            return CodePagesEncodingProvider.Instance.GetEncoding(
                       CultureInfo.CurrentCulture.TextInfo.ANSICodePage) ?? Encoding.Latin1;
        }
        catch (Exception)
        {
            return Encoding.Latin1;
        }
    }

    protected abstract void Write(byte[] data);

    protected abstract string ReadAvailable();

    public abstract void Dispose();
}
