/*
 * Code-behind for an Avalonia user control; its constructor loads the control's XAML-defined
 * layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Alrovio.App.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
