/*
 * Builds, in code rather than markup, the item template and items panel for a grid of project
 * slots. Each tile overlays two buttons in one panel: a thumbnail button for a slot holding a
 * project and a plus button for an empty one. Both pass their slot item to the same command on the
 * enclosing control's view model. The grid's column count also comes from that view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Alrovio.App.ViewModels;

namespace Alrovio.App.Views;

public partial class ProjectsView : UserControl
{
    /// <summary>
    /// Recycling lets a built tile be reused for another slot, which works because every per-slot
    /// value in the tile comes through a binding.
    /// </summary>
    private static readonly FuncDataTemplate<object> SlotTileTemplate =
        new((_, _) => BuildSlotTile(), supportsRecycling: true);

    private static readonly FuncTemplate<Panel> SlotGridTemplate =
        new(BuildSlotGrid);

    /// <summary>
    /// Inside a tile the DataContext is the slot item, so this walks up to the nearest UserControl
    /// and reads its DataContext; "OpenSlotCommand" becomes "DataContext.OpenSlotCommand".
    /// </summary>
    private static Binding ViewModelBinding(string path) =>
        new Binding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        };

    private static Control BuildSlotTile()
    {
        var root = new Panel
        {
            Width = 62d,
            Height = 62d,
            Margin = new Thickness(0d, 0d, 3d, 3d)
        };

        var tile = new Button();
        tile.Classes.Add("tile");
        // Adds the "on" style class while the slot's IsActive is true.
        tile.BindClass("on", new Binding("IsActive"), null);
        tile.Bind(Visual.IsVisibleProperty, new Binding("HasProject"));
        tile.Bind(ToolTip.TipProperty, new Binding("Title"));
        // An empty binding passes the slot item itself, so the command can tell which slot was
        // clicked.
        tile.Bind(Button.CommandParameterProperty, new Binding());
        tile.Bind(Button.CommandProperty, ViewModelBinding("OpenSlotCommand"));

        var frame = new Border
        {
            Width = 56d,
            Height = 56d,
            CornerRadius = new CornerRadius(6d),
            ClipToBounds = true,
            Background = new ImmutableSolidColorBrush(0xFF141416u)
        };

        var thumbnail = new Image { Stretch = Stretch.UniformToFill };
        thumbnail.Bind(Image.SourceProperty, new Binding("Thumbnail"));
        frame.Child = thumbnail;
        tile.Content = frame;
        root.Children.Add(tile);

        var add = new Button
        {
            Width = 58d,
            Height = 58d
        };
        add.Classes.Add("tile");
        add.Classes.Add("add");
        // Visibility is bound separately from the tile's HasProject.
        add.Bind(Visual.IsVisibleProperty, new Binding("IsEmpty"));
        ToolTip.SetTip(add, "New Slot");
        add.Bind(Button.CommandParameterProperty, new Binding());
        add.Bind(Button.CommandProperty, ViewModelBinding("OpenSlotCommand"));

        var plus = new TextBlock
        {
            Text = "+",
            FontSize = 22d,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        plus.Classes.Add("muted");
        add.Content = plus;
        root.Children.Add(add);

        return root;
    }

    private static Panel BuildSlotGrid()
    {
        var grid = new UniformGrid();
        // Column count follows the view model's SlotColumns.
        grid.Bind(UniformGrid.ColumnsProperty, ViewModelBinding("SlotColumns"));
        return grid;
    }
}
