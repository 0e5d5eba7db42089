/*
 * Settings user control whose only behaviour is building itself from its paired markup file when
 * constructed.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using WelbeFen.Models;
using WelbeFen.Service;

namespace WelbeFen.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        // Loads the paired markup; without this call the control shows nothing.
        InitializeComponent();
    }
}
