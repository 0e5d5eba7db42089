using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace WelbeFen.Views;

public partial class CalibrationView : UserControl
{
    public CalibrationView()
    {
        // Loads the paired XAML layout; without this call the view renders empty.
        InitializeComponent();
    }
}
