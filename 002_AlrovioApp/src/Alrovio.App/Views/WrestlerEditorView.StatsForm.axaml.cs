/*
 * Creates the editor user control and loads its markup-defined layout when constructed.
 */
using Avalonia.Controls;
using Alrovio.App.ViewModels;

namespace Alrovio.App.Views;

public partial class WrestlerEditorView : UserControl
{
    public WrestlerEditorView()
    {
        InitializeComponent();
    }
}
