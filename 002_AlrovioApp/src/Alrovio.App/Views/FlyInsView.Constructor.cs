/*
 * Constructs the Avalonia user control, loading its markup-defined content via
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace Alrovio.App.Views;

public partial class FlyInsView : UserControl
{
    public FlyInsView()
    {
        InitializeComponent();
    }
}
