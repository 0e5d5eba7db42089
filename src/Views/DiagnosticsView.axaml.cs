/*
 * Avalonia user control whose constructor calls InitializeComponent to build its markup-declared
 * content.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace WelbeFen.Views;

public partial class DiagnosticsView : UserControl
{
    public DiagnosticsView()
    {
        InitializeComponent();
    }
}
