/*
 * Validates a printer's static IPv4 settings: each field is parsed to a 32-bit number, the checks
 * run in a fixed order, and Validate returns the first failing message or an empty string when all
 * pass.
 */
using System.Net;

namespace WelbeFen.Service;

/// <summary>Проверка IPv4-адреса, маски подсети и шлюза для сетевых настроек принтера.</summary>
public static class NetworkAddressRules
{
    public static bool IsIPv4(string? text) => TryParse(text, out _);

    public static string Validate(string? ip, string? mask, string? gateway)
    {
        if (!TryParse(ip, out var ipValue))
        {
            return "Укажите IP-адрес в виде 192.168.1.50";
        }
        if (!TryParse(mask, out var maskValue))
        {
            return "Укажите маску подсети в виде 255.255.255.0";
        }
        if (!TryParse(gateway, out var gatewayValue))
        {
            return "Укажите шлюз в виде 192.168.1.1";
        }

        var hostBits = ~maskValue;
        if (maskValue == 0 || (hostBits & (hostBits + 1)) != 0 || hostBits < 3)
        {
            return "Маска подсети указана неверно";
        }

        var network = ipValue & maskValue;
        var broadcast = network | hostBits;
        if (ipValue == network || ipValue == broadcast)
        {
            return "Этот IP — служебный адрес подсети, выберите другой";
        }
        if ((gatewayValue & maskValue) != network)
        {
            return "Шлюз должен быть в той же подсети, что и IP-адрес";
        }
        if (gatewayValue == ipValue)
        {
            return "IP-адрес принтера совпадает со шлюзом";
        }
        return string.Empty;
    }

    private static bool TryParse(string? text, out uint value)
    {
        value = 0;
        text = text?.Trim();
        // Requiring four dotted parts rejects short forms such as 10.1 that IPAddress.TryParse
        // would accept.
        if (string.IsNullOrEmpty(text) || text.Split('.').Length != 4)
        {
            return false;
        }
        if (!IPAddress.TryParse(text, out var address)
            || address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
        {
            return false;
        }

        var b = address.GetAddressBytes();
        // The first octet lands in the high byte, so masks and addresses combine as plain unsigned
        // numbers.
        value = ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
        return true;
    }
}
