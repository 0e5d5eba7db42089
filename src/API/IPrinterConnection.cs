namespace WelbeFen.API;

/// <summary>Номер порта, который драйвер принимает в openport.</summary>
public enum PortType
{
}

/// <summary>Подключение к принтеру через драйвер.</summary>
public interface IPrinterConnection
{
    bool Open(PortType portType);

    void Close();

    int Send(string command);

    void SendRaw(byte[] data, int length);

    string Read(int idleReads = 6, int maxTotalMs = 40000);

    int SetBaudrate(int baud);
}
