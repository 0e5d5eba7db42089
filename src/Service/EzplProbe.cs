using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace WelbeFen.Service
{
    // Опрос принтера EZPL-командами через переданные функции записи и чтения.
    public static class EzplProbe
    {
        // Включает режим IMMEDIATE, запрашивает статус и, если нужно, конфигурацию
        // (модель и серийный номер). Возвращает null, если ответ на запрос статуса
        // не похож на статус принтера.
        public static Result? Identify(Action<string> write, Func<string> readAvailable, bool readConfig)
        {
            // The mode switch is sent first so the later queries are answered at once; its echo is
            // read and dropped after a short pause so it does not mix into the status reply.
            write("^XSET,IMMEDIATE,1\r\n");
            Thread.Sleep(150);
            readAvailable(); // выбрасываем эхо смены режима

            string statusRaw = Exchange(write, readAvailable, PrinterCommands.GetStatus, 300, 2500);
            // If the first reply is not a status line the device is treated as not an EZPL printer
            // and the configuration is never requested.
            if (!IsStatusReply(statusRaw))
            {
                return null;
            }

            var status = ConfigParserService.ParseStatus(statusRaw);
            string model = string.Empty;
            string serial = string.Empty;
            if (readConfig)
            {
                var config = ConfigParserService.ParseConfig(
                    Exchange(write, readAvailable, PrinterCommands.GetConfig, 500, 4000));
                model = config.Model;
                serial = config.SerialNumber;
            }

            return new Result(status.Code, status.Description, model, serial);
        }

        // Команда и ответ: собирает данные до паузы длиной idleMs после первых данных
        // или до totalMs. Возвращает всё накопленное.
        public static string Exchange(Action<string> write, Func<string> readAvailable,
            string command, int idleMs, int totalMs)
        {
            write(command + "\r\n");
            var buffer = new StringBuilder();
            var timer = System.Diagnostics.Stopwatch.StartNew();
            long lastDataTick = -1;
            // The idle timer starts only after the first data, so a slow first byte waits up to
            // totalMs; after that, e.g. idleMs 300 ends the read 300 ms after the last chunk.
            while (timer.ElapsedMilliseconds < totalMs)
            {
                string chunk = readAvailable();
                if (chunk.Length > 0)
                {
                    buffer.Append(chunk);
                    lastDataTick = timer.ElapsedMilliseconds;
                }
                else if (lastDataTick >= 0 && timer.ElapsedMilliseconds - lastDataTick >= idleMs)
                {
                    break;
                }
                // The sleep runs after every read, so idle and total limits are checked in steps
                // of about 40 ms.
                Thread.Sleep(40);
            }
            return buffer.ToString();
        }

        public static bool IsStatusReply(string raw)
        {
            // Null, '\0' and tab padding are stripped so a padded reply still shows its status
            // line first.
            string? line = (raw ?? string.Empty).Split('\n')
                .Select(l => l.Trim('\r', ' ', '\0', '\t'))
                .FirstOrDefault(l => l.Length > 0);
            // Первая непустая строка: "nn" или "nn,xxxxx" — код статуса и счётчик
            return line != null && Regex.IsMatch(line, @"^\d{2}(,\d{1,5})?$");
        }

        public sealed record Result(string StatusCode, string StatusDescription, string Model, string SerialNumber);
    }
}
