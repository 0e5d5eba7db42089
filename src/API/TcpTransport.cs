/*
 * Keeps a direct TCP connection to the printer under DirectTransport. The constructor connects at
 * once. Write checks whether the printer has closed the socket, reopens it if so, and retries a
 * failed send once on a new connection. ReadAvailable returns what has already arrived, as Latin1
 * text with one char per byte, or throws IOException when the peer has closed. Host, port and
 * timeout are kept so Reopen can build a fresh client, and _client and _socket are always replaced
 * together.
 */
using System.Net.Sockets;
using System.Text;

namespace WelbeFen.API;

/// <summary>
/// Прямое TCP-соединение с принтером: Ethernet и Wi-Fi.
/// </summary>
public sealed class TcpTransport : DirectTransport
{
    private readonly string _host;
    private readonly int _port;
    private readonly int _connectTimeoutMs;
    private readonly Action<string>? _log;

    private TcpClient _client;
    private Socket _socket;
    private readonly byte[] _buffer = new byte[8192];

    public TcpTransport(string host, int port, int connectTimeoutMs = 4000, Action<string>? log = null)
    {
        _host = host;
        _port = port;
        _connectTimeoutMs = connectTimeoutMs;
        _log = log;
        (_client, _socket) = Open();
    }

    private (TcpClient Client, Socket Socket) Open()
    {
        var client = new TcpClient();
        if (!SocketConnect.TryConnect(client, _host, _port, _connectTimeoutMs))
        {
            // The client that failed to connect is disposed before throwing, so callers only ever
            // get a connected pair from Open.
            client.Dispose();
            throw new IOException($"{_host}:{_port} не отвечает");
        }

        // NoDelay sends short command lines at once instead of holding them for coalescing.
        client.NoDelay = true;
        Socket socket = client.Client;
        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
        socket.SendTimeout = 5000;   // иначе отправка может висеть бесконечно
        return (client, socket);
    }

    private void Reopen()
    {
        // Any error from disposing the old client is ignored, so a new connection is still
        // attempted.
        try { _client.Dispose(); } catch (Exception) { }
        (_client, _socket) = Open();
        _log?.Invoke($"{_host}:{_port}: принтер закрыл соединение, открыто заново");
    }

    private bool IsClosedByPeer()
    {
        try
        {
            // A zero-timeout Poll reports readable when data is waiting or the peer has shut down;
            // readable with 0 bytes available means the shutdown case. Any exception, such as from
            // a disposed socket, also counts as closed.
            return !_socket.Connected || (_socket.Poll(0, SelectMode.SelectRead) && _socket.Available == 0);
        }
        catch (Exception)
        {
            return true;
        }
    }

    protected override void Write(byte[] data)
    {
        // The check runs before each send, so a connection the printer dropped between commands is
        // replaced without a failed write.
        if (IsClosedByPeer())
        {
            Reopen();
        }

        try
        {
            _socket.Send(data);
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException)
        {
            // Only one retry is made; if the second Send also throws, the exception reaches the
            // caller.
            Reopen();
            _socket.Send(data);
        }
    }

    protected override string ReadAvailable()
    {
        if (_socket.Available > 0)
        {
            // At most 8192 bytes are taken per call; with 20000 bytes waiting, this call returns
            // 8192 chars and the Read loop picks up the rest on later calls.
            int n = _socket.Receive(_buffer, Math.Min(_buffer.Length, _socket.Available), SocketFlags.None);
            return Encoding.Latin1.GetString(_buffer, 0, n);
        }

        // Пустой буфер — это тишина, а не признак закрытого соединения: большой ответ принтер
        // отдаёт частями, и ранний разрыв обрезал бы его на полпути.
        if (_socket.Poll(0, SelectMode.SelectRead) && _socket.Available == 0)
        {
            // DirectTransport.Read treats this as the end of the reply only when something was
            // already collected; otherwise the exception propagates.
            throw new IOException("принтер закрыл сетевое соединение");
        }

        return string.Empty;
    }

    /// <summary>
    /// Disposing the TcpClient also releases the socket taken from it.
    /// </summary>
    public override void Dispose() => _client.Dispose();
}
