/*
 * One barcode element, either a black bar or a space of a given thickness. Instances come only
 * from the Bar and Space factories.
 */
namespace WelbeFen.Models;

/// <summary>
/// Штрих или промежуток штрихкода заданной толщины.
/// </summary>
public class BarcodeBar
{
    /// <summary>
    /// Private, so IsBlack is fixed by which factory is called.
    /// </summary>
    private BarcodeBar(double thickness, bool isBlack)
    {
        Thickness = thickness;
        IsBlack = isBlack;
    }

    public double Thickness { get; }
    public bool IsBlack { get; }

    public static BarcodeBar Bar(double thickness) => new(thickness, true);
    public static BarcodeBar Space(double thickness) => new(thickness, false);
}
