using System;
using System.Collections.ObjectModel;
using System.Linq;
using WelbeFen.Models;

namespace WelbeFen.Service;

/// <summary>Расчёты для области предпросмотра этикетки.</summary>
public static class LabelPreview
{
    /// <summary>Масштаб «миллиметр → экранный пиксель», при котором этикетка влезает в видимую
    /// область; ограничен снизу 0.9 и сверху 8.</summary>
    public static double GetScale(double widthMm, double heightMm, double stageWidth, double stageHeight)
    {
        // Dimensions below 1 mm count as 1 so a zero or tiny size cannot divide by zero; e.g.
        // 50×30 mm on a 400×300 stage fits at min(8, 10) = 8.
        var fit = Math.Min(stageWidth / Math.Max(widthMm, 1), stageHeight / Math.Max(heightMm, 1));
        // The result always stays within 0.9..8, so a very large label may overflow the stage and
        // a tiny one is not blown up past 8 pixels per millimetre.
        return Math.Min(8.0, Math.Max(0.9, fit));
    }

    /// <summary>Штрихи и пробелы условного штрихкода для предпросмотра, растянутые на заданную
    /// ширину; единица ширины штриха не меньше 0.5 пикселя.</summary>
    public static ObservableCollection<BarcodeBar> BuildBars(double pixelWidth)
    {
        // Пары «ширина штриха, ширина пробела» в единицах; узор повторяется для каждого знака.
        var pattern = new[] { (2.0, 2.0), (4.0, 1.0), (2.0, 1.0), (1.0, 2.0), (3.0, 2.0), (1.0, 1.0), (4.0, 3.0), (2.0, 2.0) };
        // The pattern sums to 32 units, so five letters take 160 units; 320 pixels gives a unit of
        // 2 pixels.
        var units = pattern.Sum(bar => bar.Item1 + bar.Item2);
        const int letters = 5;
        // Below 80 pixels the 0.5 floor applies and the bars come out wider than the requested
        // width.
        var barWidth = Math.Max(0.5, pixelWidth / (units * letters));
        var bars = new ObservableCollection<BarcodeBar>();
        for (var letter = 0; letter < letters; letter++)
        {
            foreach (var (barUnits, spaceUnits) in pattern)
            {
                // Bar and space entries strictly alternate, bar first, so consumers can rely on
                // the even/odd order.
                bars.Add(BarcodeBar.Bar(barUnits * barWidth));
                bars.Add(BarcodeBar.Space(spaceUnits * barWidth));
            }
        }
        return bars;
    }
}
