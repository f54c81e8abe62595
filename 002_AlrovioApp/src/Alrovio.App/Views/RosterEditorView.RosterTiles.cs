/*
 * Builds the roster tiles in code as a data template, so that each RosterTileViewModel shown in
 * this view gets its own button tree. Every child control in that tree binds to the tile's
 * properties, so the visuals follow the view model without any refresh code here. A single click
 * runs the editor's select command with the tile as its parameter. A double tap goes to
 * OnChooserDoubleTapped, which passes the tile and an asset id to the RosterEditorViewModel set as
 * this view's DataContext.
 */
using Alrovio.App.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Alrovio.App.Views;

/// <summary>
/// The Actors-tab editor: a row of per-index tiles built from <see cref="RosterTileViewModel"/>.
/// Each tile is a button (single-click selects) wrapping a chooser box that shows the portrait
/// or a placeholder; double-clicking the tile is handed to the view model.
/// </summary>
public partial class RosterEditorView : UserControl
{
    public RosterEditorView()
    {
        this.InitializeComponent();
        // The template ignores both of its arguments and builds a new tree for each item, so no
        // controls are shared between tiles and every binding resolves against that tile's own
        // DataContext.
        this.DataTemplates.Add(new FuncDataTemplate<RosterTileViewModel>((_, _) => this.BuildTile()));
    }

    /// <summary>Builds one roster tile: chooser box, name, detail, warning and in-use lines.</summary>
    Control BuildTile()
    {
        var tile = new Button();
        tile.Classes.Add("tile");
        // The "on" style class is added while IsSelected is true and removed when it turns false.
        tile.BindClass("on", new Binding("IsSelected"), null);
        // The command is reached through the tile's Editor property rather than the view's
        // DataContext.
        tile.Bind(Button.CommandProperty, new Binding("Editor.SelectTileCommand"));
        // An empty Binding passes the whole tile view model as the command parameter.
        tile.Bind(Button.CommandParameterProperty, new Binding());
        // Listening on the bubble route as well lets double taps on the image or text inside the
        // button reach this handler.
        tile.AddHandler(InputElement.DoubleTappedEvent, this.OnChooserDoubleTapped,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var content = new StackPanel { Spacing = 4 };
        // The width is bound on the inner panel, so each tile's size comes from its view model's
        // TileWidth.
        content.Bind(Layoutable.WidthProperty, new Binding("TileWidth"));
        tile.Content = content;

        var chooser = new Border
        {
            CornerRadius = new CornerRadius(6),
            Background = new ImmutableSolidColorBrush(0xFF141416),
        };
        chooser.Bind(Layoutable.HeightProperty, new Binding("ChooserHeight"));
        content.Children.Add(chooser);

        // A Panel stacks its children in one cell, so the portrait, the "none" label and the
        // placeholder overlap; the HasPortrait, IsEmpty and ShowPlaceholder flags decide which of
        // them is visible.
        var box = new Panel();
        chooser.Child = box;

        var portrait = new Image
        {
            Stretch = Stretch.Uniform,
            Margin = new Thickness(6),
        };
        portrait.Bind(Image.SourceProperty, new Binding("Portrait"));
        portrait.Bind(Visual.IsVisibleProperty, new Binding("HasPortrait"));
        box.Children.Add(portrait);

        var none = new TextBlock
        {
            Text = "none",
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        none.Classes.Add("muted");
        none.Bind(Visual.IsVisibleProperty, new Binding("IsEmpty"));
        box.Children.Add(none);

        var placeholder = new TextBlock
        {
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 6, 0),
        };
        placeholder.Bind(TextBlock.TextProperty, new Binding("PlaceholderText"));
        placeholder.Bind(Visual.IsVisibleProperty, new Binding("ShowPlaceholder"));
        box.Children.Add(placeholder);

        var name = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        name.Bind(TextBlock.TextProperty, new Binding("Label"));
        content.Children.Add(name);

        var detail = new TextBlock { FontSize = 12 };
        detail.Classes.Add("muted");
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detail.Bind(Visual.IsVisibleProperty, new Binding("HasDetail"));
        content.Children.Add(detail);

        var warning = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        };
        warning.Classes.Add("warn");
        warning.Bind(TextBlock.TextProperty, new Binding("Warning"));
        warning.Bind(Visual.IsVisibleProperty, new Binding("HasWarning"));
        content.Children.Add(warning);

        var inUse = new TextBlock
        {
            Text = "in use",
            FontSize = 12,
            Foreground = this.FindResource("VGoodLabel") as IBrush,
        };
        inUse.Bind(Visual.IsVisibleProperty, new Binding("IsInUse"));
        content.Children.Add(inUse);

        return tile;
    }

    /// <summary>Double-click on a portrait chooser applies the tagged asset to its tile.</summary>
    void OnChooserDoubleTapped(object? sender, TappedEventArgs e)
    {
        // The handler acts only when the sender's Tag is a string and its DataContext is a tile.
        // It does nothing if the view's DataContext is not a RosterEditorViewModel.
        if ((sender as Control)?.Tag is string assetId
            && (sender as Control)?.DataContext is RosterTileViewModel tile)
        {
            (this.DataContext as RosterEditorViewModel)?.ApplyTilePosition(tile, assetId);
        }
    }
}
