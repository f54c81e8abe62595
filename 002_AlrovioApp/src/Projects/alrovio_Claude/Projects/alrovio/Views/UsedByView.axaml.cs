using Avalonia.Controls;

namespace Alrovio.App.Views;

public partial class UsedByView : UserControl
{
    public UsedByView() => InitializeComponent();
}
