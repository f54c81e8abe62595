using Avalonia.Controls;

namespace Alrovio.App.Views;

/// <summary>UserControl for one menu theme. It shows the theme's screens as a searchable tile
/// gallery grouped by category, and switches to a single-screen page or to the galleries page.</summary>
public partial class MenuThemeView : UserControl
{
    public MenuThemeView()
    {
        // Loads the paired AXAML markup; without it the view stays empty.
        InitializeComponent();
    }
}
