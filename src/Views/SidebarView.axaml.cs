/*
 * Sidebar button clicks pass the clicked button's NavItem page to the main window view model's
 * Navigate.
 */
using Avalonia.Interactivity;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using WelbeFen.Models;
using WelbeFen.ViewModels;

namespace WelbeFen.Views;

public partial class SidebarView : UserControl
{
    public SidebarView() { InitializeComponent(); }
    
    private void OnNavClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        // Buttons whose Tag is not a NavItem are ignored.
        if (sender is Button { Tag: NavItem item }) vm.Navigate(item.Page);
    }
}
