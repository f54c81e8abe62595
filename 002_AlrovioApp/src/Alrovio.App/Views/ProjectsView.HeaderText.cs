/*
 * Sets up the projects view and builds a semibold header text block that shows its data context as
 * text.
 */
namespace Alrovio.App.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

public partial class ProjectsView : UserControl
{
    public ProjectsView() => InitializeComponent();

    private static TextBlock BuildHeaderText()
    {
        var text = new TextBlock();
        // A binding with no path targets the whole inherited DataContext, so the header shows that
        // object's string form.
        text.Bind(TextBlock.TextProperty, new Binding());
        text.FontSize = 13.5;
        text.FontWeight = FontWeight.SemiBold;
        text.Margin = new Thickness(0, 0, 0, 4);
        return text;
    }
}
