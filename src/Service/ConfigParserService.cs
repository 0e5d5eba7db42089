/*
 * Turns the raw text replies of a label printer into model objects: the configuration dump, a head
 * dot-resistance test, mileage counters, a memory directory listing, free memory, network settings
 * and status codes. Each public Parse method works only on its own input, using regular
 * expressions and string splitting, and returns an empty or default result for null or blank
 * input. ParseConfig does the most work. It sorts each non-empty line into a kind, trying the
 * kinds in a fixed order, and carries one flag between lines for the two-line port-state block. It
 * then scans the whole text again for offsets. The probe class shown alongside calls ParseStatus
 * and ParseConfig on the replies it collects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using WelbeFen.Models;

namespace WelbeFen.Service
{
    public static class ConfigParserService
    {
        // Парсит сырой ответ ^XGET,CONFIG в структурированный объект PrinterConfig.
        public static PrinterConfig ParseConfig(string raw)
        {
            // Raw keeps the untouched reply, so a config whose lines match nothing still carries
            // the original text. IsEmpty marks null or whitespace-only input, which returns at
            // once with every other field left at its default.
            var config = new PrinterConfig
            {
                Raw = raw,
                IsEmpty = string.IsNullOrWhiteSpace(raw)
            };

            if (config.IsEmpty)
            {
                return config;
            }

            // Lines are split on '\n' and stripped of '\r' and surrounding whitespace. Blank lines
            // are dropped here, which is what lets the helpers below read line[0] without a length
            // check.
            var lines = raw.Split('\n')
                .Select(l => l.TrimEnd('\r').Trim())
                .Where(l => l.Length > 0)
                .ToList();

            // Флаг: ждём следующую строку, чтобы интерпретировать её как PORT STATE = L S E U B
            bool expectPortState = false;

            // The order of checks matters. A status line is skipped first, and a pending
            // port-state value is taken before separators. Settings, model and counter lines are
            // tried before the generic key/value matching, which handles everything left.
            foreach (var line in lines)
            {
                // Строка статуса вида "00,00000" — пропускаем целиком
                if (Regex.IsMatch(line, @"^\d{2},\d{5}$"))
                {
                    continue;
                }

                // When the previous line was a PORT STATE heading, this line holds the values and
                // replaces the heading stored earlier; e.g. "1 0 0 1 0" becomes "L S E U B = 1 0 0
                // 1 0". This check runs before IsSeparator, so even a line of '#' would be taken
                // as the values. A status line in between is skipped without clearing the flag.
                if (expectPortState)
                {
                    config.PortState = "L S E U B = " + line;
                    expectPortState = false;
                    continue;
                }

                if (IsSeparator(line))
                {
                    continue;
                }

                if (IsSettingsLine(line))
                {
                    ParseSettingsLine(line, config);
                    continue;
                }

                if (TryParseModelLine(line, config))
                {
                    continue;
                }

                if (TryParseCounters(line, config))
                {
                    continue;
                }

                // Sets expectPortState for the next iteration. It comes back false for every line
                // except a PORT STATE heading, so the flag lasts for exactly one following line.
                ParseKeyValueLine(line, config, out expectPortState);
            }

            // Offsets are read from the full raw text after the line loop, so they may come from
            // any line, including lines already consumed above.
            ParseOffsets(raw, config);
            return config;
        }

        // Офсеты ищем по всему сырому тексту по паттерну, а не по отдельным строкам.
        // Паттерн требует именно слово OFFSET/HORI/VERT — иначе захватывает
        // чужие буквы. Берётся первое найденное значение для каждой оси.
        // PrintFieldOffset (из ^Q/~Q) здесь не смешиваем.
        private static void ParseOffsets(string raw, PrinterConfig config)
        {
            // In .NET, unnamed groups are numbered before named ones, so Groups[1] in each pattern
            // is the signed number and "axis" is read by name. The first two patterns accept forms
            // like "OFFSET X -5" and "Y_OFFSET:3", and their lookbehind rejects a match that
            // directly follows another letter. The third accepts words such as "HORI. OFFSET 10".
            string[] patterns =
            {
                @"(?<![A-Z])OFFSET\s*[-_ ]?\s*(?<axis>[XY])\s*[,:=]?\s*([+-]?\d{1,3})",
                @"(?<![A-Z])(?<axis>[XY])\s*[-_ ]?\s*OFFSET\s*[,:=]?\s*([+-]?\d{1,3})",
                @"(?<axis>HORIZONTAL|VERTICAL|HORI\.?|VERT\.?)\s*OFFSET\s*[,:=]?\s*([+-]?\d{1,3})"
            };
            // Patterns run in array order and ??= keeps the first value for each axis. A match
            // from an earlier pattern therefore wins over a later pattern, even if it appears
            // further down the text.
            foreach (string pattern in patterns)
            {
                foreach (Match m in Regex.Matches(raw, pattern, RegexOptions.IgnoreCase))
                {
                    if (!int.TryParse(m.Groups[1].Value, NumberStyles.AllowLeadingSign,
                        CultureInfo.InvariantCulture, out int value))
                    {
                        continue;
                    }

                    // Only the first letter of the axis group is used. "X", "HORIZONTAL" and
                    // "HORI" give 'X' or 'H' and set OffsetX, while "Y", "VERTICAL" and "VERT"
                    // fall to OffsetY. Upper-casing is needed because the match ignores case.
                    char axis = char.ToUpperInvariant(m.Groups["axis"].Value[0]);
                    bool isX = axis == 'H' || axis == 'X';
                    if (isX)
                    {
                        // ??= assigns only while OffsetX is still null, so later matches for the
                        // same axis are ignored.
                        config.OffsetX ??= value;
                    }
                    else
                    {
                        config.OffsetY ??= value;
                    }
                }
            }
        }

        /// <summary>
        /// A line made only of '#' characters. Empty lines are filtered earlier, so All never sees
        /// an empty string here.
        /// </summary>
        private static bool IsSeparator(string line)
        {
            return line.All(c => c == '#');
        }

        /// <summary>
        /// Reads line[0] directly, relying on ParseConfig having dropped empty lines.
        /// </summary>
        private static bool IsSettingsLine(string line)
        {
            return line[0] == '^' || line[0] == '~';
        }

        /// <summary>
        /// The first token must start with one to four letters and may then carry letters, digits
        /// or hyphens; the second must be "V" followed by a digit. E.g. "TTP-345 V1.2A" gives Model
        /// "TTP-345" and FirmwareVersion "V1.2A". The pattern is anchored at both ends, so any
        /// extra text on the line makes it fall through to the next parser.
        /// </summary>
        private static bool TryParseModelLine(string line, PrinterConfig config)
        {
            // Строка вида "A300 V6.38Z" / "TTP-345 V1.2A"
            Match m = Regex.Match(line, @"^([A-Za-z]{1,4}[A-Za-z0-9\-]*)\s+(V\d[\w.]*)$");
            if (!m.Success)
            {
                return false;
            }

            config.Model = m.Groups[1].Value;
            config.FirmwareVersion = m.Groups[2].Value;
            return true;
        }

        /// <summary>
        /// Matches "&lt;digits&gt; &lt;kind&gt;(S) IN MEMORY" in any case and stores the number in
        /// that kind's counter; e.g. "0017 ASIAN FONT(S) IN MEMORY" sets AsianFontsCount to 17.
        /// "FONT" is the one alternative without its own case, so it reaches FontsCount through
        /// default.
        /// </summary>
        private static bool TryParseCounters(string line, PrinterConfig config)
        {
            // Счётчики хранимых объектов: "0023 FORM(S) IN MEMORY", "0001 GRAPHIC(S) IN MEMORY",
            // "0025 FONT(S) IN MEMORY", "0017 ASIAN FONT(S) IN MEMORY", "0000 DATABASE(S) IN MEMORY",
            // "0000 TTF(S) IN MEMORY"
            Match m = Regex.Match(line, @"^(\d+)\s+(FORM|GRAPHIC|FONT|ASIAN FONT|DATABASE|TTF)\(S\)\s+IN MEMORY", RegexOptions.IgnoreCase);
            if (!m.Success)
            {
                return false;
            }

            int count = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            // Upper-casing is needed because the regex ignores case, so "form" must still reach
            // case "FORM".
            switch (m.Groups[2].Value.ToUpperInvariant())
            {
                case "FORM":
                    config.FormsCount = count;
                    break;
                case "GRAPHIC":
                    config.GraphicsCount = count;
                    break;
                case "ASIAN FONT":
                    config.AsianFontsCount = count;
                    break;
                case "DATABASE":
                    config.DatabasesCount = count;
                    break;
                case "TTF":
                    config.ScalableFontsCount = count;
                    break;
                default:
                    config.FontsCount = count;
                    break;
            }

            return true;
        }

        /// <summary>
        /// Picks the field from how the upper-cased line starts or what it contains, trying each
        /// test in order; the first hit wins and a line matching nothing is dropped. The StartsWith
        /// tests run before the Contains tests, so a NETWORK line that also mentions DRAM is stored
        /// as NetworkState.
        /// </summary>
        private static void ParseKeyValueLine(string line, PrinterConfig config, out bool expectPortState)
        {
            expectPortState = false;
            string upper = line.ToUpperInvariant();

            if (upper.StartsWith("USB S/N"))
            {
                config.SerialNumber = ValueAfter(line);
                return;
            }

            if (upper.StartsWith("SERIAL PORT"))
            {
                config.SerialPortSettings = ValueAfter(line);
                return;
            }

            if (upper.StartsWith("MAC"))
            {
                config.MacAddress = ValueAfter(line);
                return;
            }

            if (upper.StartsWith("DHCP"))
            {
                // Any mention of "Disable", in any case, yields the "disabled" text; every other
                // DHCP line counts as enabled.
                config.Dhcp = line.Contains("Disable", StringComparison.OrdinalIgnoreCase) ? "Отключён" : "Включён";
                return;
            }

            // The trailing space requires "IP" as a separate word, so a line starting with IP
            // followed directly by other letters does not match.
            if (upper.StartsWith("IP "))
            {
                config.IpAddress = ValueAfter(line);
                return;
            }

            if (upper.StartsWith("GATEWAY"))
            {
                config.Gateway = ValueAfter(line);
                return;
            }

            if (upper.StartsWith("SUB-MASK") || upper.StartsWith("SUBNET"))
            {
                config.SubnetMask = ValueAfter(line);
                return;
            }

            if (upper.StartsWith("PORT NO"))
            {
                // The port number is no address, and the config has no field for it.
                return;
            }

            if (upper.StartsWith("NETWORK"))
            {
                config.NetworkState = ValueAfter(line);
                return;
            }

            if (upper.StartsWith("CARD STATUS"))
            {
                config.CardStatus = ValueAfter(line);
                return;
            }

            // Stores the heading line now and sets the flag so ParseConfig replaces it with the
            // next line's values.
            if (upper.StartsWith("PORT STATE"))
            {
                config.PortState = line;
                expectPortState = true;
                return;
            }

            if (upper.Contains("DRAM"))
            {
                config.Dram = line;
                return;
            }

            if (upper.Contains("IMAGE BUFFER"))
            {
                config.ImageBufferSize = ValueAfter(line);
                return;
            }

            // Keeps only the matched "<number> KB FREE MEMORY" fragment. If the line has "KB FREE"
            // without that exact shape, Match.Value is an empty string and FreeMemory becomes
            // empty.
            if (upper.Contains("FREE MEMORY") || upper.Contains("KB FREE"))
            {
                config.FreeMemory = Regex.Match(line, @"[\d\s]+KB\s*FREE\s*MEMORY", RegexOptions.IgnoreCase).Value;
                return;
            }

            // ApplySensorFromOptions also looks for a ^G command in this OPTION line. The sensor
            // setting can therefore come from here or from a settings line, whichever is processed
            // later.
            if (upper.StartsWith("OPTION"))
            {
                config.Options = ValueAfter(line);
                ApplySensorFromOptions(config, line);
                return;
            }

            if (upper.StartsWith("REF."))
            {
                config.ReferencePoint = ValueAfter(line);
                return;
            }

            if (upper.Contains("CODE PAGE"))
            {
                config.CodePage = ValueAfter(line);
                return;
            }
        }

        /// <summary>
        /// Each command is searched for anywhere in the line, so one settings line may set several
        /// fields; e.g. "^S4 ^H10 ^W100" gives Speed "4 ips", Darkness "10" and LabelWidth "100
        /// мм". Only the '^' forms are read for S, H, W, E and R.
        /// </summary>
        private static void ParseSettingsLine(string line, PrinterConfig config)
        {
            // Строки настроек, начинающиеся с '^' или '~'
            Match mSpeed = Regex.Match(line, @"\^S(\d+)");
            Match mDarkness = Regex.Match(line, @"\^H(\d+)");
            Match mWidth = Regex.Match(line, @"\^W(\d+)");
            Match mStop = Regex.Match(line, @"\^E(\d+(?:\.\d+)?)");
            Match mRef = Regex.Match(line, @"\^R(\d+)");

            if (mSpeed.Success)
            {
                config.Speed = mSpeed.Groups[1].Value + " ips";
            }

            if (mDarkness.Success)
            {
                config.Darkness = mDarkness.Groups[1].Value;
            }

            if (mWidth.Success)
            {
                config.LabelWidth = mWidth.Groups[1].Value + " мм";
            }

            if (mStop.Success)
            {
                config.StopPosition = mStop.Groups[1].Value;
            }

            // A reference point already taken from a "REF." line is not overwritten here. One set
            // here can still be replaced by a later REF. line, since that branch assigns
            // unconditionally.
            if (mRef.Success && string.IsNullOrEmpty(config.ReferencePoint))
            {
                config.ReferencePoint = mRef.Groups[1].Value;
            }

            // "^Q+0", "^Q-2", "~Q+0" — офсет поля печати.
            // Требуем, чтобы число не продолжалось цифрой или запятой справа,
            // иначе "^Q100,2" (длина этикетки) принимается за офсет.
            Match mPrintField = Regex.Match(line, @"(?:\^Q([+-]\d{1,3})|~Q([+-]?\d{1,3}))(?![\d,])");
            if (mPrintField.Success)
            {
                // Group 1 succeeds for the ^Q form, where the sign is required, and group 2 for
                // the ~Q form, where it is optional. E.g. "~Q-2" leaves group 1 unmatched and
                // gives an offset of -2.
                string offsetRaw = mPrintField.Groups[1].Success ? mPrintField.Groups[1].Value : mPrintField.Groups[2].Value;
                if (int.TryParse(offsetRaw, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int offset))
                {
                    config.PrintFieldOffset = offset;
                }
            }

            // Q-команда: длина этикетки и зазор между этикетками.
            // "^Q100,2" — 100 мм, зазор 2 мм; "^Q40,0" — сплошная лента.
            Match mLength = Regex.Match(line, @"\^Q(\d+),(\d+)");
            // Both numbers are required. E.g. "^Q100,2" sets LabelLength "100 мм", PrintMode to a
            // 2 mm gap and GapMm 2, while "^Q40,0" picks the continuous-media text and GapMm 0.
            if (mLength.Success)
            {
                string lengthMm = mLength.Groups[1].Value;
                string gapMm = mLength.Groups[2].Value;
                config.LabelLength = lengthMm + " мм";
                config.PrintMode = gapMm == "0" ? "Сплошная лента" : "Зазор " + gapMm + " мм";

                // The group holds digits only, so parsing succeeds and GapMm carries the same
                // number as the text.
                double.TryParse(gapMm, NumberStyles.Any, CultureInfo.InvariantCulture, out var gap);
                config.GapMm = gap;
            }

            // Runs on every settings line, so a ^G command here can overwrite a sensor value set
            // earlier from an OPTION line, and the reverse.
            ApplySensorFromOptions(config, line);
        }

        // Тип датчика — команда ^Gn в строке настроек или строке OPTION.
        private static void ApplySensorFromOptions(PrinterConfig config, string source = "")
        {
            // Accepts ^G0, ^G1 or ^G2 only when no further digit follows, so "^G10" is ignored.
            // With the default empty source nothing matches and the current setting stays.
            Match m = Regex.Match(source, @"\^G([0-2])(?!\d)");
            if (!m.Success)
            {
                return;
            }

            // The regex lets through only 0, 1 and 2, so the discard arm stands for 2, automatic
            // sensor selection.
            config.SensorSetting = m.Groups[1].Value switch
            {
                "0" => "Датчик на отражение (reflective)",
                "1" => "Датчик на просвет (see-through)",
                _ => "Автовыбор датчика (auto)"
            };
        }

        // ------------------------------------------------------------------
        // Тест сопротивления точек головки: "R0 = xx / R1 = yy ..."
        // Анализируем относительно медианы: мёртвая точка — ниже 20% медианы
        // (но не ниже 1 Ом), слабая — ниже 60% медианы.
        // ------------------------------------------------------------------
        public static List<DotTestResult> ParseDotResistance(string raw)
        {
            var results = new List<DotTestResult>();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return results;
            }

            var matches = new List<(int index, double resistance)>();
            // Each "R<n> = <value>" pair becomes one entry, in reply order, and duplicate indexes
            // stay as separate entries. The value group takes digits and dots, so "R5 = 12.5"
            // reads as 12.5 under InvariantCulture.
            foreach (Match m in Regex.Matches(raw, @"R(\d+)\s*=\s*([\d.]+)"))
            {
                int index = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                double resistance = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                matches.Add((index, resistance));
            }

            if (matches.Count == 0)
            {
                return results;
            }

            // The median is taken on a fresh list, so Median's in-place sort leaves the order of
            // matches untouched. Example: 50, 52, 48, 5, 25 sort to 5, 25, 48, 50, 52 with median
            // 48, so deadThreshold is 9.6 and weakThreshold 28.8. Then 5 is dead, 25 is weak and
            // the rest are normal.
            double median = Median(matches.Select(v => v.resistance).ToList());
            // The floor matters only for a median below 5; e.g. a median of 3 gives 0.6, which is
            // raised to 1.
            double deadThreshold = Math.Max(median * 0.2, 1); // не меньше 1 Ом
            double weakThreshold = median * 0.6;

            foreach (var (index, resistance) in matches)
            {
                // Dead and weak exclude each other. A value exactly at a threshold falls into the
                // higher band; e.g. 9.6 is weak, not dead, in the example above.
                results.Add(new DotTestResult
                {
                    Index = index,
                    Resistance = resistance,
                    IsDead = resistance < deadThreshold,
                    IsWeak = resistance >= deadThreshold && resistance < weakThreshold
                });
            }

            return results;
        }

        /// <summary>
        /// Sorts the caller's list in place and needs at least one value. With an even count it
        /// averages the two middle values; e.g. 1, 2, 3, 4 gives (2 + 3) / 2 = 2.5.
        /// </summary>
        private static double Median(List<double> values)
        {
            values.Sort();
            int mid = values.Count / 2;
            return values.Count % 2 == 0 ? (values[mid - 1] + values[mid]) / 2.0 : values[mid];
        }

        // ------------------------------------------------------------------
        // Пробег: "Cutter Counter : 245243 / Label Count : 514400 / Print Length(m) : 1286001"
        // ------------------------------------------------------------------
        public static PrinterMileage ParseMileage(string raw)
        {
            var result = new PrinterMileage();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return result;
            }

            // Each counter is searched for separately, anywhere in the text and in any case,
            // through ExtractNumber. A missing label leaves that counter at 0.
            result.CutterCounter = ExtractNumber(raw, @"Cutter Counter\s*:\s*(\d+)");
            result.LabelCount = ExtractNumber(raw, @"Label Count\s*:\s*(\d+)");
            result.PrintLengthMeters = ExtractNumber(raw, @"Print Length\s*\(m\)\s*:\s*(\d+)");
            return result;
        }

        // ------------------------------------------------------------------
        // Директория памяти: построчно "имя расширение [размер KB]", тип — по расширению.
        // .TTF/.TTE -> шрифт по контуру; .SFP/.BFP/.FNT -> растровый; .GRF/.PCX/.BMP -> графика; .DBF/.DAT -> база.
        // ------------------------------------------------------------------
        public static List<PrinterObjectItem> ParseMemoryDirectory(string raw)
        {
            var items = new List<PrinterObjectItem>();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return items;
            }

            // Each line is trimmed after splitting on '\n', which also removes a trailing '\r'.
            foreach (string line in raw.Split('\n'))
            {
                string l = line.Trim();
                if (l.Length == 0)
                {
                    continue;
                }

                // The name is 2 to 32 letters, digits, '_', '-' or '.', then whitespace and a
                // listed extension, then either end of line or whitespace with an optional "<n>
                // KB" size. E.g. "LOGO GRF 12 KB" gives Name "LOGO", Kind Graphic and Size "12
                // KB". "README TXT" is kept with Kind Other and an empty size.
                Match m = Regex.Match(l, @"^(?<name>[A-Za-z0-9_\-\.]{2,32})\s+(?<ext>TXT|GRF|SFP|TTF|TTE|BFP|FNT|PCX|BMP|DBF|DAT)(\s+(?<size>\d+\s*KB)?|$)", RegexOptions.IgnoreCase);
                if (!m.Success)
                {
                    continue;
                }

                items.Add(new PrinterObjectItem
                {
                    Name = m.Groups["name"].Value,
                    Kind = KindByExtension(m.Groups["ext"].Value),
                    Size = m.Groups["size"].Success ? m.Groups["size"].Value.Trim() : string.Empty
                });
            }

            return items;
        }

        public static string ParseFreeMemory(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return string.Empty;
            }

            // Returns the fragment as written, e.g. "512 KB free", or an empty string when there
            // is none.
            Match m = Regex.Match(raw, @"(\d+\s*KB\s*free)", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : string.Empty;
        }

        // ------------------------------------------------------------------
        // Сетевые настройки: "^NS{D|P},{IP},{Mask},{GW}[,{Port}]"
        // ------------------------------------------------------------------
        public static NetworkSettings ParseNetworkSettings(string raw)
        {
            // Null input becomes an empty Raw, so the loop below always has text to split.
            var config = new NetworkSettings { Raw = raw ?? string.Empty };

            // Splitting on both '\r' and '\n' leaves empty entries for CRLF endings; those have
            // one part and are skipped by the length check.
            foreach (string line in config.Raw.Split(new[] { '\r', '\n' }))
            {
                // At least four comma-separated parts are needed: mode, IP, mask and gateway. Any
                // part after the fourth can supply the port.
                string[] parts = line.Split(',').Select(p => p.Trim()).ToArray();
                if (parts.Length < 4)
                {
                    continue;
                }

                string mode = parts[0].ToUpperInvariant();
                if (mode.StartsWith("^NS"))
                {
                    // Strips a "^NS" prefix, so both "^NSD,..." and a bare "D,..." line are
                    // accepted.
                    mode = mode.Substring(3);
                }
                // Takes the first line whose mode is D or P and whose three address parts pass
                // NetworkAddressRules.IsIPv4, then stops; later lines are ignored.
                if ((mode == "D" || mode == "P")
                    && NetworkAddressRules.IsIPv4(parts[1])
                    && NetworkAddressRules.IsIPv4(parts[2])
                    && NetworkAddressRules.IsIPv4(parts[3]))
                {
                    config.IsDhcp = mode == "D";
                    config.IpAddress = parts[1];
                    config.SubnetMask = parts[2];
                    config.Gateway = parts[3];
                    if (parts.Length > 4 && int.TryParse(parts[^1], out int port)
                        && port > 0 && port <= 65535)
                    {
                        config.Port = port;
                    }

                    config.IsEmpty = false;
                    break;
                }
            }

            return config;
        }

        public static (string Code, string Description, int Count) ParseStatus(string raw)
        {
            string value = (raw ?? string.Empty).Trim();
            // The code is the first stand-alone two-digit number and the count is the first digits
            // after a comma. E.g. "00,00000" gives code "00" and count 0, and "02,00015" gives
            // "02" and 15. Text without such a number yields an empty code and the not-responding
            // description.
            Match m = Regex.Match(value, @"\b(\d{2})\b");
            if (!m.Success)
            {
                return (string.Empty, "Принтер не отвечает", 0);
            }

            string code = m.Groups[1].Value;
            Match count = Regex.Match(value, @",(\d{1,5})");
            // A missing or unparsable count gives 0.
            int total = count.Success && int.TryParse(count.Groups[1].Value, out int c) ? c : 0;
            return (code, PrinterStatusCodes.Describe(code), total);
        }

        /// <summary>
        /// Compares the upper-cased extension, so TXT and any unlisted extension give Other.
        /// </summary>
        private static PrinterObjectKind KindByExtension(string extension)
        {
            switch (extension.ToUpperInvariant())
            {
                case "TTF":
                case "TTE":
                    return PrinterObjectKind.ScalableFont;
                case "SFP":
                case "BFP":
                case "FNT":
                    return PrinterObjectKind.BitmapFont;
                case "GRF":
                case "PCX":
                case "BMP":
                    return PrinterObjectKind.Graphic;
                case "DBF":
                case "DAT":
                    return PrinterObjectKind.Database;
                default:
                    return PrinterObjectKind.Other;
            }
        }

        /// <summary>
        /// Returns 0 both when the pattern does not match and when the captured digits do not fit
        /// in an int.
        /// </summary>
        private static int ExtractNumber(string text, string pattern)
        {
            Match m = Regex.Match(text, pattern, RegexOptions.IgnoreCase);
            return m.Success && int.TryParse(m.Groups[1].Value, out int value) ? value : 0;
        }

        // Берёт значение после двоеточия в строке вида "USB S/N : ...",
        // иначе — всё после первого пробела
        private static string ValueAfter(string line)
        {
            // "USB S/N : A1B2" gives "A1B2". "CODE PAGE 850" has no colon and gives "PAGE 850",
            // the text after the first space. A colon that is the last character is skipped in
            // favour of the space rule, and a line with neither comes back unchanged.
            int colon = line.IndexOf(':');
            if (colon >= 0 && colon < line.Length - 1)
            {
                return line[(colon + 1)..].Trim();
            }

            int space = line.IndexOf(' ');
            if (space >= 0 && space < line.Length - 1)
            {
                return line[(space + 1)..].Trim();
            }

            return line;
        }
    }
}
