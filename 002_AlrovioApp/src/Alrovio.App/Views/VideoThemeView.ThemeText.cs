using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Alrovio.App.Views;

/// <summary>
/// Read-only display of the selected video theme as wrapped text.
/// </summary>
public partial class VideoThemeView : UserControl
{
    private static TextBlock BuildThemeText()
    {
        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13d,
        };
        // A path-less Binding targets the inherited DataContext itself, so the text follows
        // whatever object the view is given.
        text.Bind(TextBlock.TextProperty, new Binding());
        return text;
    }
}
