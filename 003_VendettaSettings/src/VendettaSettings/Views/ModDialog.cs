using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace VendettaSettings.Views;

/// <summary>
/// The install / uninstall confirmation popup.
/// </summary>
public partial class ModDialog : UserControl
{
    public ModDialog()
    {
        // Loads the paired XAML markup; without it the dialog shows nothing.
        InitializeComponent();
    }
}
