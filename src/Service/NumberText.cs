namespace WelbeFen.Service;

/// <summary>Разбор числа из строки, где рядом могут стоять единицы измерения («13.24mm» → 13.24).</summary>
public static class NumberText
{
    /// <summary>Берёт ведущую числовую часть строки и разбирает её как инвариантное число с точкой.</summary>
    public static bool TryParse(string? text, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Only the leading run of digits, dots and commas is kept, so "13.24mm" gives 13.24 and
        // "mm13" gives an empty string that fails to parse; a comma is read as the decimal point.
        var number = new string(text.TakeWhile(c => char.IsDigit(c) || c is '.' or ',').ToArray())
            .Replace(',', '.');
        return double.TryParse(number, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out value);
    }
}
