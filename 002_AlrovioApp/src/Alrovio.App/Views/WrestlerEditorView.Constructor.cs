/*
 * Constructing this control builds its declared visual content via InitializeComponent.
 */
using Avalonia.Controls;

namespace Alrovio.App.Views;

public partial class WrestlerEditorView : UserControl
{
    public WrestlerEditorView() => InitializeComponent();
}
