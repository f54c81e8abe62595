/*
 * Builds the visual row for one theme entry in code: a round preview button beside a wide pick
 * button whose content shows a title, a detail line, a download tag and an "in use" marker. Every
 * shown value, visibility and command comes from a binding against the row's data context, so one
 * construction serves any item it is given. Look is left to style classes such as playround, line,
 * needtag, muted and good.
 */
using Alrovio.App;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.Views;

public partial class MusicThemeView : UserControl
{
    /// <summary>
    /// Creates a new control tree on each call, so each item gets its own controls and no state is
    /// shared between rows.
    /// </summary>
    private static Control BuildThemeRow()
    {
        // Column 0 is a fixed 34 pixels for the play button, and column 1 takes all remaining
        // width for the pick button.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(34, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
            },
        };

        var playButton = new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        playButton.Classes.Add("playround");
        // A null fallback leaves the button with no command when Player.PlayCommand cannot be
        // resolved, for example when Player is absent.
        playButton.Bind(Button.CommandProperty, new Binding("Player.PlayCommand") { FallbackValue = null });
        // When CanPreview is false the button hides but the 34-pixel column stays, so titles
        // remain aligned across rows.
        playButton.Bind(Visual.IsVisibleProperty, new Binding("CanPreview"));
        ToolTip.SetTip(playButton, "Hear it");

        var playGlyph = new TextBlock
        {
            Foreground = Brushes.White,
            FontSize = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // An empty fallback keeps the glyph blank when Player is missing.
        playGlyph.Bind(TextBlock.TextProperty, new Binding("Player.PlayGlyph") { FallbackValue = "" });
        playButton.Content = playGlyph;
        row.Children.Add(playButton);

        var lineButton = new Button();
        Grid.SetColumn(lineButton, 1);
        lineButton.Classes.Add("line");
        // Adds or removes the "picked" class as IsPicked changes; null means no converter.
        lineButton.BindClass("picked", new Binding("IsPicked"), null);
        lineButton.Bind(Button.CommandProperty, new Binding("PickCommand"));

        // The star column lets long text shrink and trim with an ellipsis, while the two Auto
        // columns size to the tag and the marker.
        var content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 10,
        };

        var texts = new StackPanel { Spacing = 1 };

        var title = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        texts.Children.Add(title);

        var detail = new TextBlock
        {
            FontSize = 12.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detail.Classes.Add("muted");
        texts.Children.Add(detail);
        content.Children.Add(texts);

        var needTag = new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(needTag, 1);
        needTag.Classes.Add("needtag");
        // The tag shows only when NeedsDownload is true, and its text comes from NeedLabel.
        needTag.Bind(Visual.IsVisibleProperty, new Binding("NeedsDownload"));
        var needText = new TextBlock();
        needText.Bind(TextBlock.TextProperty, new Binding("NeedLabel"));
        needTag.Child = needText;
        content.Children.Add(needTag);

        // The text is fixed, and only its visibility follows IsInUse.
        var inUse = new TextBlock
        {
            Text = "in use",
            FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(inUse, 2);
        inUse.Classes.Add("good");
        inUse.Bind(Visual.IsVisibleProperty, new Binding("IsInUse"));
        content.Children.Add(inUse);

        lineButton.Content = content;
        row.Children.Add(lineButton);

        return row;
    }
}
