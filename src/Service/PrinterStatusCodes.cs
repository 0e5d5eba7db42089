/*
 * Maps two-digit printer status codes to Russian descriptions and classifies them as ready or
 * error. The three methods are independent, share only the read-only table, and each trims its
 * input first, so " 00 " and "00" behave alike.
 */
using System.Collections.Generic;

namespace WelbeFen.Service;

/// <summary>
/// Human-readable descriptions of the 2-digit READY/ERROR status codes.
/// </summary>
public static class PrinterStatusCodes
{
    /// <summary>
    /// Keys are exact two-character strings; an unlisted code such as "12" gets the generic
    /// unknown-status text from Describe.
    /// </summary>
    private static readonly Dictionary<string, string> Descriptions = new()
    {
        ["00"] = "Готов к работе",
        ["01"] = "Нет материала или затор",
        ["02"] = "Нет материала или зазор не найден",
        ["03"] = "Нет ленты (риббона)",
        ["04"] = "Печатающая головка поднята",
        ["05"] = "Смотка переполнена",
        ["06"] = "Файловая система заполнена",
        ["07"] = "Файл не найден",
        ["08"] = "Дублирующееся имя файла",
        ["09"] = "Синтаксическая ошибка",
        ["10"] = "Затор отсечки",
        ["11"] = "Внешняя память не найдена",
        ["20"] = "Пауза",
        ["21"] = "Режим настройки",
        ["22"] = "Режим клавиатуры",
        ["50"] = "Идёт печать",
        ["60"] = "Обработка данных",
        ["62"] = "Перегрев печатающей головки",
    };

    public static string Describe(string code)
    {
        code = code.Trim();
        return Descriptions.TryGetValue(code, out var d) ? d : "Неизвестный статус";
    }

    /// <summary>True for codes that indicate a stop requiring operator attention —
    /// anything except 00 (ready) and pure informational states.</summary>
    public static bool IsError(string code)
    {
        code = code.Trim();
        // An empty code is not an error, while any other code except 00, 50 and 60 is, including
        // unlisted ones; for example, "20" (pause) returns true.
        return code.Length > 0 && code != "00" && code != "50" && code != "60";
    }

    public static bool IsReady(string code) => code.Trim() == "00";
}
