/*
 * Avalonia user control whose constructor only loads its XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace WelbeFen.Views;

public partial class PrinterView : UserControl
{
    public PrinterView()
    {
        // Creates the child controls declared in the markup.
        InitializeComponent();
    }
}
