/*
 * Code-behind that builds the About view's markup when the view is created.
 */
using Avalonia.Controls;

namespace Alrovio.App.Views;

public partial class AboutView : UserControl
{
    public AboutView() { InitializeComponent(); }
}
