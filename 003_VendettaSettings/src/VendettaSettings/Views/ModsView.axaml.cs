using Avalonia.Controls;

namespace VendettaSettings.Views;

/// <summary>Mods page: a project picker, an ordered mod list, and search.</summary>
public partial class ModsView : UserControl
{
    public ModsView()
    {
        // Loads the XAML layout; named controls stay null until this runs.
        InitializeComponent();
    }
}
