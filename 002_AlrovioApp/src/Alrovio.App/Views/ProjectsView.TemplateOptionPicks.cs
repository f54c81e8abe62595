/*
 * Builds, in code, two kinds of selectable buttons for the projects view: thumbnail tiles for
 * templates and text rows for options. Each button takes an item as its data context and binds its
 * labels to that item's properties. It passes the whole item as the command parameter and reads
 * the command from the DataContext of the nearest enclosing UserControl. The "on" class follows
 * the item's IsSelected flag.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Alrovio.App.Views;

public partial class ProjectsView : UserControl
{
    /// <summary>
    /// Tile with a 96×54 thumbnail and a short name. It is marked "on" while its item is selected and
    /// sends the item to the view model's pick command.
    /// </summary>
    private static Button BuildTemplateTile()
    {
        var tile = new Button();
        tile.Classes.Add("tile");
        tile.BindClass("on", new Binding("IsSelected"), null);
        tile.Width = 104d;
        tile.Margin = new Thickness(0d, 0d, 4d, 6d);
        tile.Bind(ToolTip.TipProperty, new Binding("Name"));
        // An empty binding path yields the data context itself, so the command receives the tile's
        // whole item.
        tile.Bind(Button.CommandParameterProperty, new Binding());
        // The tile's own data context is the item, so this binding walks up to the nearest
        // UserControl and reads PickTemplateCommand from that control's DataContext. Until the
        // tile sits under such a control, the command stays unset.
        tile.Bind(Button.CommandProperty, new Binding("DataContext.PickTemplateCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });

        var content = new StackPanel { Spacing = 3d };
        tile.Content = content;

        // ClipToBounds keeps the thumbnail inside the rounded 96×54 frame, and the background
        // fills any area the image leaves uncovered.
        var frame = new Border
        {
            Width = 96d,
            Height = 54d,
            CornerRadius = new CornerRadius(4d, 4d, 4d, 4d),
            ClipToBounds = true,
            Background = new ImmutableSolidColorBrush(4279505942u)
        };
        content.Children.Add(frame);

        var thumbnail = new Image();
        frame.Child = thumbnail;
        thumbnail.Bind(Image.SourceProperty, new Binding("Thumbnail"));
        // Uniform keeps the image's aspect ratio, so an image that is not 16:9 leaves bands of
        // frame background.
        thumbnail.Stretch = Stretch.Uniform;

        var name = new TextBlock();
        content.Children.Add(name);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.FontSize = 10d;
        name.FontWeight = FontWeight.SemiBold;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        name.HorizontalAlignment = HorizontalAlignment.Center;

        return tile;
    }

    /// <summary>
    /// List row with a bold title, an optional subtitle and a value on the right. It is marked "on" while
    /// its item is selected and sends the item to the view model's pick command.
    /// </summary>
    private static Button BuildPickRow()
    {
        var row = new Button();
        row.Classes.Add("pickrow");
        row.BindClass("on", new Binding("IsSelected"), null);
        row.Margin = new Thickness(0d, 0d, 0d, 2d);
        row.Bind(Button.CommandParameterProperty, new Binding());
        // This is the same ancestor lookup as for tiles, but it reads PickOptionCommand instead.
        row.Bind(Button.CommandProperty, new Binding("DataContext.PickOptionCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });

        var grid = new Grid();
        row.Content = grid;
        var columns = new ColumnDefinitions();
        // The star column gets whatever width the auto-sized detail column leaves, so a long title
        // trims with an ellipsis instead of pushing the detail out.
        columns.Add(new ColumnDefinition(new GridLength(1d, GridUnitType.Star)));
        columns.Add(new ColumnDefinition(new GridLength(0d, GridUnitType.Auto)));
        grid.ColumnDefinitions = columns;
        grid.ColumnSpacing = 10d;

        var texts = new StackPanel();
        grid.Children.Add(texts);
        texts.VerticalAlignment = VerticalAlignment.Center;

        var title = new TextBlock();
        texts.Children.Add(title);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.FontSize = 13d;
        title.FontWeight = FontWeight.Bold;
        title.TextTrimming = TextTrimming.CharacterEllipsis;

        var subtitle = new TextBlock();
        texts.Children.Add(subtitle);
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        subtitle.FontSize = 11.5d;
        subtitle.Foreground = new ImmutableSolidColorBrush(4288465663u);
        // Items without a subtitle hide this line, leaving the title alone and vertically centred.
        subtitle.Bind(Visual.IsVisibleProperty, new Binding("HasSubtitle"));
        subtitle.TextTrimming = TextTrimming.CharacterEllipsis;

        var detail = new TextBlock();
        grid.Children.Add(detail);
        Grid.SetColumn(detail, 1);
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detail.FontSize = 12d;
        detail.Foreground = new ImmutableSolidColorBrush(4290032828u);
        detail.VerticalAlignment = VerticalAlignment.Center;

        return row;
    }
}
