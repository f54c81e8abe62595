using Alrovio.App.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Alrovio.App.Views;

// The pieces the page's layout is built of: an attire's card and tile, a check line, a chooser
// group with its tiles, and an attire's picture slots.
public partial class RosterEditorView
{
    /// <summary>
    /// Bindings read the item DataContext, not the card argument. The template sets DataContext to
    /// the card being shown.
    /// </summary>
    private Control BuildCard(AttireCard card)
    {
        var title = new TextBlock { FontWeight = FontWeight.Bold, FontSize = 15, Margin = new Thickness(0, 0, 0, 10) };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        var border = new Border
        {
            Classes = { "card" },
            Margin = new Thickness(0, 0, 0, 10),
            Child = new StackPanel { Children = { title, BuildPartEditor() } },
        };
        border.BindClass("on", new Binding("IsCurrent"), null);
        // A press anywhere in the card selects it, including inside the editor controls.
        // DataContext is read at press time, so the handler always acts on the card shown now.
        border.PointerPressed += (_, _) =>
        {
            if (border.DataContext is AttireCard shown) shown.Page.ShowAttireCommand.Execute(shown);
        };
        return border;
    }

    /// <summary>
    /// A horizontal stack with no wrapping: the tile row grows with the number of attires, and the
    /// WrapPanel around it decides where it breaks.
    /// </summary>
    private Panel CreatePartsPanel() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

    private Control BuildPartTile(AttireCard card)
    {
        var render = new Image { Width = 96, Height = 110, Stretch = Stretch.Uniform };
        render.Bind(Image.SourceProperty, new Binding("Render"));
        render.Bind(IsVisibleProperty, new Binding("HasRender"));
        var none = new TextBlock
        {
            Width = 96, Height = 110, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
            Padding = new Thickness(6, 44, 6, 0), FontSize = 12, Classes = { "muted" },
        };
        none.Bind(TextBlock.TextProperty, new Binding("RenderText"));
        // The "!" negates HasRender, so exactly one of the render and the placeholder text is
        // visible.
        none.Bind(IsVisibleProperty, new Binding("!HasRender"));
        var title = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 12.5, Margin = new Thickness(0, 6, 0, 0) };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        var tile = new Button
        {
            Classes = { "tile" },
            Content = new StackPanel { Children = { new Panel { Children = { render, none } }, title } },
        };
        // The "on" class drives the tile styles in the layout, which give selected tiles the
        // accent border and a darker fill.
        tile.BindClass("on", new Binding("IsCurrent"), null);
        tile.Bind(Button.CommandProperty, new Binding("Page.ShowAttireCommand"));
        tile.Bind(Button.CommandParameterProperty, new Binding());
        return tile;
    }

    private Control BuildDetailLine(DetailLine line)
    {
        var dot = new Ellipse { Classes = { "dot" }, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 5, 10, 0) };
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13, [Grid.ColumnProperty] = 1 };
        text.Bind(TextBlock.TextProperty, new Binding("Value"));
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Margin = new Thickness(0, 2), Children = { dot, text } };
        // Key is unknown when the template builds the line, so the classes are added once the
        // DataContext arrives. Styles named after each Key then colour the dot and the text.
        grid.DataContextChanged += (_, _) =>
        {
            if (grid.DataContext is not DetailLine shown) return;
            dot.Classes.Add(shown.Key);
            text.Classes.Add(shown.Key);
        };
        return grid;
    }

    /// <summary>
    /// Visibility is bound at three levels: the whole group through IsShown, and its note and link
    /// through their own flags.
    /// </summary>
    private Control BuildChooserGroup(ChooserGroup group)
    {
        var heading = new TextBlock { Classes = { "cap" }, Margin = new Thickness(0, 10, 0, 6) };
        heading.Bind(TextBlock.TextProperty, new Binding("Heading"));
        var note = new TextBlock { Classes = { "muted" }, FontSize = 13, TextWrapping = TextWrapping.Wrap };
        note.Bind(TextBlock.TextProperty, new Binding("Note"));
        note.Bind(IsVisibleProperty, new Binding("HasNote"));
        var link = new Button { Classes = { "outline" }, Content = "Linked games", Margin = new Thickness(0, 8, 0, 0) };
        link.Bind(Button.CommandProperty, new Binding("Page.ShowLinkedGamesCommand"));
        link.Bind(IsVisibleProperty, new Binding("ShowsLink"));
        // Tiles wrap to the dialog width. Each tile's width and picture height come from the row's
        // TileWidth and ThumbHeight.
        var rows = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel()),
            ItemTemplate = new FuncDataTemplate<ChooserRow>((_, _) => BuildChooserTile()),
        };
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
        var panel = new StackPanel { Children = { heading, note, link, rows } };
        panel.Bind(IsVisibleProperty, new Binding("IsShown"));
        return panel;
    }

    /// <summary>
    /// Thumb, typed text and dash share one Panel on top of each other. Each has its own visibility
    /// flag from the row.
    /// </summary>
    private Control BuildChooserTile()
    {
        var thumb = new Image { Stretch = Stretch.Uniform };
        thumb.Bind(Image.SourceProperty, new Binding("Thumb"));
        thumb.Bind(IsVisibleProperty, new Binding("HasThumb"));
        var typed = new TextBlock { FontWeight = FontWeight.ExtraBold, FontSize = 16, TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        typed.Bind(TextBlock.TextProperty, new Binding("Typed"));
        typed.Bind(IsVisibleProperty, new Binding("ShowsTyped"));
        var none = new TextBlock { Text = "—", Classes = { "muted" }, FontSize = 22,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        none.Bind(IsVisibleProperty, new Binding("ShowsNone"));
        var picture = new Panel { Children = { thumb, typed, none } };
        picture.Bind(HeightProperty, new Binding("ThumbHeight"));
        var name = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 6, 0, 0) };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        var line = new TextBlock { Classes = { "muted" }, FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis };
        line.Bind(TextBlock.TextProperty, new Binding("Line"));
        line.Bind(IsVisibleProperty, new Binding("HasLine"));
        var problem = new TextBlock { Classes = { "warn" }, FontSize = 11.5, TextWrapping = TextWrapping.Wrap };
        problem.Bind(TextBlock.TextProperty, new Binding("Problem"));
        problem.Bind(IsVisibleProperty, new Binding("HasProblem"));
        var inUse = new TextBlock { Text = "in use", Classes = { "muted" }, FontSize = 11.5 };
        inUse.Bind(IsVisibleProperty, new Binding("InUse"));
        var tile = new Button
        {
            Classes = { "tile" },
            Content = new StackPanel { Children = { picture, name, line, problem, inUse } },
        };
        tile.Bind(WidthProperty, new Binding("TileWidth"));
        tile.BindClass("on", new Binding("IsSelected"), null);
        // A single click picks the row through the page command. On a double tap the first click
        // has already run that command before OnChooserDoubleTapped is called.
        tile.Bind(Button.CommandProperty, new Binding("Page.PickChooserRowCommand"));
        tile.Bind(Button.CommandParameterProperty, new Binding());
        tile.DoubleTapped += OnChooserDoubleTapped;
        return tile;
    }

    private static Panel BuildPicturesPanel() => new WrapPanel();

    /// <summary>
    /// Built without its item. Thumb, typed text, name and plus share one 96×96 box, each shown by
    /// its own PictureSlot flag.
    /// </summary>
    private static Control BuildPictureSlot()
    {
        var thumb = new Image { Stretch = Stretch.Uniform };
        thumb.Bind(Image.SourceProperty, new Binding("Thumb"));
        thumb.Bind(IsVisibleProperty, new Binding("HasPicture"));
        var typed = new TextBlock { FontWeight = FontWeight.ExtraBold, FontSize = 13, TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        typed.Bind(TextBlock.TextProperty, new Binding("Typed"));
        typed.Bind(IsVisibleProperty, new Binding("ShowsTyped"));
        var named = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, Classes = { "muted" } };
        named.Bind(TextBlock.TextProperty, new Binding("Named"));
        named.Bind(IsVisibleProperty, new Binding("ShowsNamed"));
        var plus = new TextBlock { Text = "+", FontSize = 24, Classes = { "muted" },
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        plus.Bind(IsVisibleProperty, new Binding("ShowsPlus"));
        var box = new Border
        {
            Classes = { "slot" }, Width = 96, Height = 96, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
            Padding = new Thickness(4), Child = new Panel { Children = { thumb, typed, named, plus } },
        };
        // "warn" swaps the slot's border to the amber brush from the "slot warn" style while
        // HasProblem is true.
        box.BindClass("warn", new Binding("HasProblem"), null);
        var label = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 12.5, Margin = new Thickness(0, 6, 0, 0) };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        var size = new TextBlock { Classes = { "muted" }, FontSize = 11.5 };
        size.Bind(TextBlock.TextProperty, new Binding("SizeText"));
        var slot = new Button
        {
            Background = Brushes.Transparent, Padding = new Thickness(0), Margin = new Thickness(0, 0, 12, 8),
            Cursor = new Cursor(StandardCursorType.Hand),
            Content = new StackPanel { Children = { box, label, size } },
        };
        // Unlike the other buttons, the command comes from the PictureSlot itself and is sent no
        // parameter.
        slot.Bind(Button.CommandProperty, new Binding("Choose"));
        return slot;
    }
}
