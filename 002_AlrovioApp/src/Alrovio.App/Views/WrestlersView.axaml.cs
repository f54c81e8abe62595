/*
 * Avalonia user control that builds its contents from its paired markup.
 */
using Avalonia.Controls;

namespace Alrovio.App.Views;

public partial class WrestlersView : UserControl
{
    public WrestlersView()
    {
        // Loads the markup; without this call the control shows nothing.
        InitializeComponent();
    }
}
