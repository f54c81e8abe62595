/*
 * Loads its markup on construction and can build a wrapping text block for showing items.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace Alrovio.App.Views;

public partial class MusicThemeView : UserControl
{
    public MusicThemeView() => InitializeComponent();

    private static Control BuildTextItem()
    {
        var textBlock = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13d
        };
        // The path resolves against the block's data context, so each item shows its own Text
        // value.
        textBlock.Bind(TextBlock.TextProperty, new Binding("Text"));
        return textBlock;
    }
}
