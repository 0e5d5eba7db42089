/*
 * Avalonia value converters that choose brushes and icon geometry for bindings: tile kinds,
 * boolean status, log direction, barcode bars and dot-test verdicts. Most turn their value into a
 * colour key and resolve it through PaletteBrush, which reads the current application's resources,
 * so the colours follow whatever brushes those keys name. BarcodeBarToBrushConverter alone uses
 * fixed black and white. Every converter is one-way: each ConvertBack throws
 * NotSupportedException.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;
using WelbeFen.Models;

namespace WelbeFen.Service
{
    internal static class PaletteBrush
    {
        /// <summary>
        /// Falls back to Gray when there is no running application, the key is not found, or the
        /// resource is not a brush, so this method never returns null.
        /// </summary>
        public static IBrush ByKey(string key)
        {
            if (Application.Current != null
                && Application.Current.TryFindResource(key, out var value)
                && value is IBrush brush)
            {
                return brush;
            }
            return Brushes.Gray;
        }
    }

    // Опасные плитки — красным, остальные — основным цветом текста.
    public class TileKindToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a boxed TileKind.Danger matches the pattern. Any other kind, null or a value of
            // another type gets the primary text colour.
            return PaletteBrush.ByKey(value is TileKind.Danger ? "Red" : "TextPrimary");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class IconToGeometryConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Non-string and empty values yield null instead of an exception, as do keys whose
            // resource is missing or is not a StreamGeometry.
            if (value is not string key || key.Length == 0)
            {
                return null;
            }

            if (Application.Current != null
                && Application.Current.TryFindResource(key, out object? resource)
                && resource is StreamGeometry geometry)
            {
                return geometry;
            }

            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class BoolToStatusBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a boxed true gives the Ok brush; false, null and non-bool values all show red.
            return PaletteBrush.ByKey(value is true ? "Ok" : "Red");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    // Цвет направления в панели лога: отправленные, принятые и ошибки — разными кистями.
    public class LogDirectionToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Values that are not a LogDirection, and directions without a case of their own, fall
            // back to the secondary text colour.
            string key = value is LogDirection direction
                ? direction switch
                {
                    LogDirection.Sent => "Blue",
                    LogDirection.Received => "Ok",
                    LogDirection.Error => "Red",
                    _ => "TextSecondary"
                }
                : "TextSecondary";
            return PaletteBrush.ByKey(key);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    // Полоса штрих-кода: чёрная полоса (или отсутствие данных) — чёрной кистью, иначе белой.
    public class BarcodeBarToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-bar value is drawn black, the same as a black bar.
            return value is not BarcodeBar bar || bar.IsBlack
                ? Brushes.Black
                : Brushes.White;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    // Вердикт теста сопротивления: мёртвый/слабый/норма — разными кистями.
    public class DotVerdictToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not DotTestResult dot)
            {
                return PaletteBrush.ByKey("TextSecondary");
            }

            // ParseDotResistance never sets both flags, but dead is tested first, so red would
            // take precedence over yellow.
            string key = dot.IsDead
                ? "Red"
                : dot.IsWeak
                    ? "Yellow"
                    : "Ok";
            return PaletteBrush.ByKey(key);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
