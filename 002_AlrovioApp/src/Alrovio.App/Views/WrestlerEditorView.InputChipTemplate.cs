/*
 * Supplies code-built templates that show items as input chips: a horizontal panel spaces the
 * chips 4 units apart, and each chip is a Border whose icon and text bind by name to the displayed
 * item's properties.
 */
using Alrovio.App.ViewModels;
using Alrovio.App.ViewModels.Editors;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Alrovio.App.Views;

public partial class WrestlerEditorView : UserControl
{
    public WrestlerEditorView(WrestlerEditorVM vm) { DataContext = vm; InitializeComponent(); }
    public WrestlerEditorView() { InitializeComponent(); }

    internal static readonly FuncTemplate<Panel?> InputChipsPanelTemplate = new(() => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 4
    });

    /// <summary>
    /// Both template arguments are ignored; the bindings name no source, so they resolve against
    /// the chip's DataContext, the displayed item.
    /// </summary>
    internal static readonly FuncDataTemplate<object> InputChipTemplate = new((_, _) =>
    {
        // Stretch None draws the geometry at its own coordinates inside the 14-by-14 box instead
        // of scaling it to fit.
        var icon = new Avalonia.Controls.Shapes.Path
        {
            StrokeThickness = 1.8,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Width = 14,
            Height = 14,
            Stretch = Stretch.None
        };
        icon.Bind(Avalonia.Controls.Shapes.Path.DataProperty, new Binding("IconData"));
        icon.Bind(Avalonia.Controls.Shapes.Shape.StrokeProperty, new Binding("IconBrush"));
        icon.Bind(Avalonia.Visual.IsVisibleProperty, new Binding("HasIcon"));

        var label = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 12,
            Foreground = new ImmutableSolidColorBrush(0xFFC9CBD1),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Bind(Avalonia.Visual.IsVisibleProperty, new Binding("HasLabel"));

        // A plain Panel overlays its children in one spot, so HasIcon and HasLabel decide whether
        // the icon, the label or both appear.
        var chip = new Border
        {
            Child = new Panel { Children = { icon, label } }
        };
        // The border itself sets no look here, so styles matching the "inputchip" class supply it.
        chip.Classes.Add("inputchip");
        return chip;
    });
}
