using Avalonia.Controls;

namespace Alrovio.App.Views
{
    public partial class EditorView : UserControl
    {
    }
}
