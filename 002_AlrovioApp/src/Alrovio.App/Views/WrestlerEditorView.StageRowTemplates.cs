/*
 * Builds in code the layout panels and item templates for the wrestler editor view's input chips
 * and stage rows. The panel templates return stacks: a horizontal one for chips and a vertical one
 * for rows. Each data template ignores its arguments and calls a builder method that creates fresh
 * controls. Those controls take their content from bindings to the data context they are given,
 * such as Label, Value, Tip and the icon properties. The templates are static readonly, so every
 * view instance shares the same template objects.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Alrovio.App.Views;

public partial class WrestlerEditorView : UserControl
{
    public WrestlerEditorView()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Horizontal strip the input chips are laid out in.
    /// </summary>
    private static readonly FuncTemplate<Panel?> InputChipPanel = new(() => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 4,
    });

    /// <summary>
    /// Input chip: icon and label on top of each other.
    /// </summary>
    private static readonly FuncDataTemplate<object> InputChipTemplate = new((_, _) => BuildInputChip());

    /// <summary>
    /// No orientation is set, so the stack is vertical and places rows 9 units apart.
    /// </summary>
    private static readonly FuncTemplate<Panel?> RowPanel = new(() => new StackPanel
    {
        Spacing = 9,
    });

    /// <summary>
    /// The item and parent arguments are discarded, and each call creates a new grid whose bindings
    /// resolve against the item's data context.
    /// </summary>
    private static readonly FuncDataTemplate<object> StageRowTemplate = new((_, _) => BuildStageRow());

    private static readonly FuncDataTemplate<object> RowWithTipTemplate = new((_, _) => BuildRowWithTip());

    /// <summary>
    /// The icon and text share one plain Panel, so they overlap in the same spot, and ShowIcon and
    /// ShowLabel decide which is visible.
    /// </summary>
    private static Control BuildInputChip()
    {
        var icon = new Avalonia.Controls.Shapes.Path
        {
            StrokeThickness = 1.8,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Width = 14,
            Height = 14,
            Stretch = Stretch.None,
        };
        // These bindings have no source, so they read the inherited data context, and each chip
        // item needs IconData, IconBrush and ShowIcon.
        icon.Bind(Avalonia.Controls.Shapes.Path.DataProperty, new Binding("IconData"));
        icon.Bind(Avalonia.Controls.Shapes.Shape.StrokeProperty, new Binding("IconBrush"));
        icon.Bind(Visual.IsVisibleProperty, new Binding("ShowIcon"));

        var text = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 11,
            Foreground = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Avalonia.Media.Color.FromUInt32(4291414993u)),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        text.Bind(TextBlock.TextProperty, new Binding("Label"));
        text.Bind(Visual.IsVisibleProperty, new Binding("ShowLabel"));

        // The inputchip and small classes let styles target the chip border.
        return new Border
        {
            Classes = { "inputchip", "small" },
            Child = new Panel
            {
                Children =
                {
                    icon,
                    text
                }
            }
        };
    }

    private static Control BuildStageRow()
    {
        var grid = new Grid { ColumnSpacing = 10 };
        // The first column is fixed at 170 units and the second takes the remaining width, while
        // the label stays in column 0 by default.
        grid.ColumnDefinitions = new ColumnDefinitions("170,*");

        var label = new TextBlock
        {
            Classes = { "rowlabel" },
            VerticalAlignment = VerticalAlignment.Top,
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        grid.Children.Add(label);

        var value = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
        };
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        Grid.SetColumn(value, 1);
        grid.Children.Add(value);

        return grid;
    }

    private static Control BuildRowWithTip()
    {
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions = new ColumnDefinitions("170,*");

        var label = new TextBlock
        {
            Classes = { "rowlabel" },
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        // The resource is looked up from the label's place in the tree, and the foreground updates
        // whenever that resource changes.
        label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("VDisabled"));
        grid.Children.Add(label);

        var tipText = new TextBlock
        {
            FontStyle = FontStyle.Italic,
            FontSize = 12.5,
            Foreground = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Avalonia.Media.Color.FromUInt32(4287401108u)),
            TextWrapping = TextWrapping.Wrap,
        };
        tipText.Bind(TextBlock.TextProperty, new Binding("Tip"));

        var tipBorder = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(8, 3),
            CornerRadius = new CornerRadius(5),
            BorderThickness = new Thickness(1),
            Child = tipText
        };
        tipBorder.Bind(Border.BorderBrushProperty, tipBorder.GetResourceObservable("VLine"));
        Grid.SetColumn(tipBorder, 1);
        grid.Children.Add(tipBorder);

        return grid;
    }
}
