/*
 * Avalonia user control whose constructor builds its XAML-defined layout through
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace Alrovio.App.Views;

public partial class AddArenaDialog : UserControl
{
    public AddArenaDialog()
    {
        InitializeComponent();
    }
}
