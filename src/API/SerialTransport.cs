using System.IO.Ports;
using System.Text;

namespace WelbeFen.API;

/// <summary>
/// Прямое подключение к COM-порту принтера (в том числе к Bluetooth-порту).
/// </summary>
public sealed class SerialTransport : DirectTransport
{
    private readonly SerialPort _port;

    public SerialTransport(string comPort)
    {
        // Fixed at 9600 baud, the default 8N1 framing; Bluetooth virtual ports ignore the baud
        // rate.
        _port = new SerialPort(comPort, 9600)
        {
            ReadTimeout = 500,
            WriteTimeout = 5000,
            Encoding = Encoding.Latin1,
        };
        _port.Open();
    }

    protected override void Write(byte[] data)
    {
        _port.Write(data, 0, data.Length);
    }

    protected override string ReadAvailable()
    {
        // Закрытый порт — та же потеря связи, что разорванный сокет:
        // транспорт сообщает об этом ошибкой, а не пустым ответом.
        if (!_port.IsOpen)
        {
            throw new IOException("Bluetooth-порт закрыт");
        }

        // ReadExisting takes only what is buffered, so the 500 ms ReadTimeout never comes into
        // play here.
        return _port.BytesToRead > 0 ? _port.ReadExisting() : string.Empty;
    }

    public override void Dispose()
    {
        // Close errors are ignored so that Dispose still releases the port.
        try { if (_port.IsOpen) { _port.Close(); } } catch (Exception) { }
        _port.Dispose();
    }
}
