/*
 * Checks the program's helpers without a printer or UI: ConfigParserService turning replies into
 * models, NetworkAddressRules, PrinterCommands' clamping and formatting, LabelPreview and
 * NumberText arithmetic, EzplProbe's reply test and the LastRemotePort file. Each case feeds
 * literal text or numbers and compares the result, including how empty, malformed or out-of-range
 * input comes back.
 */
using WelbeFen.Models;
using WelbeFen.Service;

namespace WelbeFen.Tests;

/// <summary>The parsers and rules that the pages rest on.</summary>
public class RulesTests
{
    /// <summary>
    /// A whole configuration reply: a status line, labelled lines, a bare PORT STATE row, and one
    /// line carrying several settings commands run together.
    /// </summary>
    private const string Config =
        "00,00000\r\n" +
        "EZ1100 V6.38Z\r\n" +
        "USB S/N : 1234ABCD\r\n" +
        "SERIAL PORT : 9600,N,8,1\r\n" +
        "MAC : 00:1D:9A:00:00:01\r\n" +
        "DHCP : Disable\r\n" +
        "IP : 192.168.1.50\r\n" +
        "SUB-MASK : 255.255.255.0\r\n" +
        "GATEWAY : 192.168.1.1\r\n" +
        "PORT NO : 9100\r\n" +
        "PORT STATE\r\n" +
        "1 1 0 1 0\r\n" +
        "##########\r\n" +
        "^S3^H12^W104^E6.5^R0^Q100,0^G12~Q-8\r\n" +
        "OPTION : ^AT^G0\r\n" +
        "HORIZONTAL OFFSET : +12\r\n" +
        "Y OFFSET = -3\r\n" +
        "0023 FORM(S) IN MEMORY\r\n" +
        "0017 ASIAN FONT(S) IN MEMORY\r\n" +
        "0025 FONT(S) IN MEMORY\r\n" +
        "1 024 KB FREE MEMORY\r\n";

    [Fact]
    public void ConfigLinesFillTheirFields()
    {
        PrinterConfig c = ConfigParserService.ParseConfig(Config);
        Assert.False(c.IsEmpty);
        Assert.Equal(("EZ1100", "V6.38Z", "1234ABCD", "9600,N,8,1"), (c.Model, c.FirmwareVersion, c.SerialNumber, c.SerialPortSettings));
        Assert.Equal(("Отключён", "192.168.1.50", "255.255.255.0", "192.168.1.1"), (c.Dhcp, c.IpAddress, c.SubnetMask, c.Gateway));
        Assert.Equal("L S E U B = 1 1 0 1 0", c.PortState);
        // Speed, darkness, width, stop position and reference point are picked out of the
        // run-together line; speed and width gain units.
        Assert.Equal(("3 ips", "12", "104 мм", "6.5", "0"), (c.Speed, c.Darkness, c.LabelWidth, c.StopPosition, c.ReferencePoint));
        // ^Q100,0 gives a 100 мм length with a zero gap, which is shown as continuous tape; ~Q-8
        // gives the field offset.
        Assert.Equal(("100 мм", "Сплошная лента", 0.0, -8), (c.LabelLength, c.PrintMode, c.GapMm, c.PrintFieldOffset));
        // ^G12 is not a sensor; the OPTION line's ^G0 is.
        Assert.Equal(("^AT^G0", "Датчик на отражение (reflective)"), (c.Options, c.SensorSetting));
        // The offsets come from two differently written lines, ': +12' and '= -3', and both are
        // read as signed integers.
        Assert.Equal((12, -3), (c.OffsetX, c.OffsetY));
        Assert.Equal((23, 17, 25), (c.FormsCount, c.AsianFontsCount, c.FontsCount));
        Assert.Equal("1 024 KB FREE MEMORY", c.FreeMemory);

        // A nonzero gap switches the mode text to a gap, and a missing ~Q leaves the field offset
        // null.
        PrinterConfig gap = ConfigParserService.ParseConfig("^Q100,2 ^G1\r\nDHCP : Enable\r\n");
        Assert.Equal(("Зазор 2 мм", 2.0, null, "Включён"), (gap.PrintMode, gap.GapMm, gap.PrintFieldOffset, gap.Dhcp));
        Assert.True(ConfigParserService.ParseConfig(" \r\n").IsEmpty);
    }

    [Fact]
    public void StatusNetworkMileageAndDotReplies()
    {
        Assert.Equal(("20", "Пауза", 3), ConfigParserService.ParseStatus("20,00003\r\n"));
        // A code with no known meaning gives Неизвестный статус and count 0. Text that is no code
        // at all, such as OK, gives an empty code and Принтер не отвечает.
        Assert.Equal(("12", "Неизвестный статус", 0), ConfigParserService.ParseStatus("12"));
        Assert.Equal(("", "Принтер не отвечает", 0), ConfigParserService.ParseStatus("OK"));

        NetworkSettings net = ConfigParserService.ParseNetworkSettings("junk\r\n^NSP,10.0.0.5,255.0.0.0,10.0.0.1,,,,,9101\r\n");
        Assert.Equal((false, "10.0.0.5", "255.0.0.0", "10.0.0.1", (int?)9101), (net.IsDhcp, net.IpAddress, net.SubnetMask, net.Gateway, net.Port));
        // The line parses even without the ^NSP prefix, with D as its first field meaning DHCP.
        // The port 99999 becomes null but does not empty the settings.
        NetworkSettings bare = ConfigParserService.ParseNetworkSettings("D,10.0.0.5,255.0.0.0,10.0.0.1,,99999");
        Assert.Equal((true, false, (int?)null), (bare.IsDhcp, bare.IsEmpty, bare.Port));
        Assert.True(ConfigParserService.ParseNetworkSettings("^NSP,10.0.0,255.0.0.0,10.0.0.1").IsEmpty);

        PrinterMileage m = ConfigParserService.ParseMileage("Cutter Counter : 245\r\nLabel Count : 514400\r\nPrint Length (m) : 1286");
        Assert.Equal((245, 514400, 1286), (m.CutterCounter, m.LabelCount, m.PrintLengthMeters));
        // A count too large to hold gives an empty mileage rather than an error.
        Assert.True(ConfigParserService.ParseMileage("Label Count : 99999999999").IsEmpty);

        var files = ConfigParserService.ParseMemoryDirectory("LOGO GRF 12 KB\r\nFORM1 TXT\r\n");
        Assert.Equal(new[] { ("LOGO", "12 KB"), ("FORM1", "") }, files.Select(f => (f.Name, f.Size)));

        // Median 12.5 Ω, between the two middle values: dead below 2.5 Ω, weak below 7.5 Ω.
        var dots = ConfigParserService.ParseDotResistance("R0 = 40\r\nR1 = 2\r\nR2 = 5\r\nR3 = 20");
        // Verdicts follow input order: R1 at 2 Ω is dead, R2 at 5 Ω is weak, and 20 and 40 are
        // normal.
        Assert.Equal(new[] { "Норма", "Не печатает", "Ослаблена", "Норма" }, dots.Select(d => d.Verdict));
        Assert.Empty(ConfigParserService.ParseDotResistance("no dots"));
    }

    [Theory]
    [InlineData("10.1.2", "255.255.255.0", "10.1.2.1", "Укажите IP-адрес в виде 192.168.1.50")]
    [InlineData("10.1.2.5", "255.255.0", "10.1.2.1", "Укажите маску подсети в виде 255.255.255.0")]
    [InlineData("10.1.2.5", "255.255.255.0", "gateway", "Укажите шлюз в виде 192.168.1.1")]
    [InlineData("10.1.2.5", "255.0.255.0", "10.1.2.1", "Маска подсети указана неверно")]
    [InlineData("10.1.2.5", "255.255.255.254", "10.1.2.4", "Маска подсети указана неверно")]
    [InlineData("10.1.2.255", "255.255.255.0", "10.1.2.1", "Этот IP — служебный адрес подсети, выберите другой")]
    [InlineData("10.1.2.5", "255.255.255.0", "10.1.3.1", "Шлюз должен быть в той же подсети, что и IP-адрес")]
    [InlineData("10.1.2.5", "255.255.255.0", "10.1.2.5", "IP-адрес принтера совпадает со шлюзом")]
    [InlineData(" 10.1.2.5 ", "255.255.252.0", "10.1.1.1", "")]
    public void NetworkAddressRulesGiveFirstProblem(string ip, string mask, string gateway, string message)
        => Assert.Equal(message, NetworkAddressRules.Validate(ip, mask, gateway));

    [Fact]
    public void CommandsClampAndFormat()
    {
        Assert.Equal(("~S,OFFSETX,100", "~S,OFFSETY,-100"), (PrinterCommands.SetOffsetX(150), PrinterCommands.SetOffsetY(-250)));
        // The field offset always carries a sign, +0 included, and is clamped at -100. Stop
        // position keeps one decimal and stays between 0 and 40.
        Assert.Equal(("~Q+0", "~Q+5", "~Q-100"), (PrinterCommands.SetPrintFieldOffset(0), PrinterCommands.SetPrintFieldOffset(5), PrinterCommands.SetPrintFieldOffset(-101)));
        Assert.Equal(("^E12.3", "^E40", "^E0"), (PrinterCommands.SetStopPosition(12.34), PrinterCommands.SetStopPosition(55), PrinterCommands.SetStopPosition(-1)));
        Assert.Equal("^NSP,10.0.0.5,255.0.0.0,10.0.0.1,,,,,9100", PrinterCommands.SetNetwork(false, "10.0.0.5", "255.0.0.0", "10.0.0.1", 9100));
        Assert.Equal("^H8.5", PrinterCommands.Set("^H", 8.5));
    }

    [Fact]
    public void LabelPreviewScalesAndDrawsBars()
    {
        // Label width and height come before the area's: 50 × 30 in 400 × 300 fits at 8, and 100
        // wide in 200 at 2.
        Assert.Equal(8, LabelPreview.GetScale(50, 30, 400, 300));
        Assert.Equal(2, LabelPreview.GetScale(100, 30, 200, 300));
        // A label larger than the area gets 0.9 here, not the 0.2 its ratio would give, and zero
        // dimensions yield 8.
        Assert.Equal(0.9, LabelPreview.GetScale(1000, 1000, 200, 200));
        Assert.Equal(8, LabelPreview.GetScale(0, 0, 200, 200));

        var bars = LabelPreview.BuildBars(320);
        Assert.Equal(80, bars.Count);
        Assert.All(bars, (b, i) => Assert.Equal(i % 2 == 0, b.IsBlack));
        Assert.Equal(320, bars.Sum(b => b.Thickness), 6);
        // A narrow width still gets bars totalling 82.5, so the total is not always the width
        // asked for.
        Assert.Equal(82.5, LabelPreview.BuildBars(10).Sum(b => b.Thickness), 6);

        Assert.True(NumberText.TryParse("13.24mm", out double mm) && mm == 13.24);
        Assert.True(NumberText.TryParse("12,5 мм", out double comma) && comma == 12.5);
        Assert.False(NumberText.TryParse("mm13", out _));
    }

    [Fact]
    public void StatusReplyIsRecognised()
    {
        Assert.True(EzplProbe.IsStatusReply("\0\0\r\n00,00000\r\n"));
        Assert.True(EzplProbe.IsStatusReply(" 20 \r\nmore"));
        // Six digits after the comma fail, as does any other first line even if a status follows;
        // null returns false rather than throwing.
        Assert.False(EzplProbe.IsStatusReply("00,123456"));
        Assert.False(EzplProbe.IsStatusReply("G530 V1.002\r\n00,00000"));
        Assert.False(EzplProbe.IsStatusReply(null!));
    }

    [Fact]
    public void LastRemotePortFileKeepsNetworkOrBluetooth()
    {
        string home = TestApp.FreshConfigHome();
        Assert.Null(LastRemotePort.Load());

        LastRemotePort.Save(new PortInfo { Kind = PortKind.Network, Host = "10.0.0.5", TcpPort = 9101 });
        // Saving a USB port leaves the saved network port in place, and Load fills Name from Host.
        LastRemotePort.Save(new PortInfo { Kind = PortKind.Usb, Name = "USB1" });
        PortInfo net = LastRemotePort.Load()!;
        Assert.Equal((PortKind.Network, "10.0.0.5", "10.0.0.5", 9101), (net.Kind, net.Name, net.Host, net.TcpPort));

        LastRemotePort.Save(new PortInfo { Kind = PortKind.Bluetooth, ComPort = "/dev/pts/7" });
        PortInfo bt = LastRemotePort.Load()!;
        Assert.Equal((PortKind.Bluetooth, "/dev/pts/7"), (bt.Kind, bt.ComPort));

        string file = Path.Combine(home, "WelbeFen", "last-port.txt");
        // Malformed contents make Load return null rather than throw.
        File.WriteAllText(file, "net|a|b|9100");
        Assert.Null(LastRemotePort.Load());
        File.WriteAllText(file, "net|10.0.0.5|port");
        Assert.Null(LastRemotePort.Load());
    }
}
