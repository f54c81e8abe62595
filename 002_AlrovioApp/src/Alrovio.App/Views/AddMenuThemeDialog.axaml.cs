using Avalonia.Controls;

namespace Alrovio.App.Views;

/// <summary>Adds a menu, video or music theme to a project, with the project's themes of that kind in order.</summary>
public partial class AddMenuThemeDialog : UserControl
{
    public AddMenuThemeDialog() => InitializeComponent();
}
