/*
 * Builds, in code rather than markup, the colour-editing part of the arena editor: a hue and
 * saturation wheel, R, G and B text cells, swatches for the current arena, a preview strip and a
 * brightness bar with its own text cell. Every control gets its values through bindings to paths
 * on the inherited data context, so the view keeps no colour state of its own. The wheel and the
 * brightness bar bind the same Hue and Saturation paths. BuildColourSection assembles the tree and
 * uses ChannelRow, Cell and Caption for the repeated pieces.
 */
namespace Alrovio.App.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Alrovio.App.ViewModels;

public partial class ArenaEditorView : UserControl
{
    /// <summary>
    /// Static and immutable, so one brush instance outlines the preview swatch in every section
    /// built.
    /// </summary>
    private static readonly IBrush SwatchOutline = new ImmutableSolidColorBrush(0xFF4A4A50);

    /// <summary>Builds the colour section: wheel, RGB cells, arena swatches, preview and brightness.</summary>
    private Control BuildColourSection()
    {
        var wheel = new ColourWheel
        {
            Width = 150,
            Height = 150,
            VerticalAlignment = VerticalAlignment.Top,
        };
        // The indexer with the ! operator attaches a binding to the property, and that binding is
        // resolved against the DataContext the view passes down.
        wheel[!ColourWheel.HueProperty] = new Binding("Hue");
        wheel[!ColourWheel.SaturationProperty] = new Binding("Saturation");
        wheel[!ColourWheel.DraggingProperty] = new Binding("WheelDragging");

        var swatches = new ItemsControl
        {
            MaxWidth = 180,
            ItemsPanel = new FuncTemplate<Panel?>(BuildSwatchPanel),
            ItemTemplate = new FuncDataTemplate<ColourChoice>((_, _) => BuildSwatchItem()),
        };
        swatches[!ItemsControl.ItemsSourceProperty] = new Binding("ArenaColours");

        var arenaColours = new StackPanel
        {
            Spacing = 6,
            Margin = new Thickness(0, 4, 0, 0),
        };
        // The caption and the swatches sit in one panel, so both hide together when there are no
        // arena colours, and a lone caption never shows.
        arenaColours[!Visual.IsVisibleProperty] = new Binding("HasArenaColours");
        arenaColours.Children.Add(Caption("THIS ARENA"));
        arenaColours.Children.Add(swatches);

        var channels = new StackPanel { Spacing = 6 };
        // The leading ! negates the bound boolean, so this panel and the preview panel bound below
        // always show opposite states: ShowsPreview true shows only the preview, and false shows
        // only the cells.
        channels[!Visual.IsVisibleProperty] = new Binding("!ShowsPreview");
        channels.Children.Add(ChannelRow("R", "RedText"));
        channels.Children.Add(ChannelRow("G", "GreenText"));
        channels.Children.Add(ChannelRow("B", "BlueText"));
        // The arena swatches are nested here, so they hide along with the RGB cells while the
        // preview is shown.
        channels.Children.Add(arenaColours);

        var previewCaption = new TextBlock();
        previewCaption.Classes.Add("cap");
        previewCaption[!TextBlock.TextProperty] = new Binding("PreviewCaption");

        var previewSwatch = new Border
        {
            Height = 34,
            CornerRadius = new CornerRadius(4),
            BorderBrush = SwatchOutline,
            BorderThickness = new Thickness(1),
        };
        previewSwatch[!Border.BackgroundProperty] = new Binding("PreviewBrush");

        var scaleMax = new TextBlock { FontSize = 12 };
        // Column 1 is Auto and column 0 is star, so the "0" label sits at the left edge and the
        // maximum label sits at the right, which reads as a scale under the swatch.
        Grid.SetColumn(scaleMax, 1);
        scaleMax[!TextBlock.TextProperty] = new Binding("PreviewMaxText");

        var scale = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        scale.Children.Add(new TextBlock { Text = "0", FontSize = 12 });
        scale.Children.Add(scaleMax);

        var preview = new StackPanel
        {
            Spacing = 8,
            Width = 180,
        };
        preview[!Visual.IsVisibleProperty] = new Binding("ShowsPreview");
        preview.Children.Add(previewCaption);
        preview.Children.Add(previewSwatch);
        preview.Children.Add(scale);

        var pickers = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 18,
        };
        pickers.Children.Add(wheel);
        pickers.Children.Add(channels);
        pickers.Children.Add(preview);

        var brightnessLabel = new TextBlock
        {
            Text = "Brightness",
            Width = 72,
            VerticalAlignment = VerticalAlignment.Center,
        };
        brightnessLabel.Classes.Add("hint");

        var brightnessBar = new BrightnessBar
        {
            Width = 196,
            Height = 34,
        };
        brightnessBar[!BrightnessBar.ValueProperty] = new Binding("Brightness");
        brightnessBar[!BrightnessBar.HueProperty] = new Binding("Hue");
        brightnessBar[!BrightnessBar.SaturationProperty] = new Binding("Saturation");
        brightnessBar[!BrightnessBar.DraggingProperty] = new Binding("BrightnessDragging");

        var brightnessCell = Cell("BrightnessText", 76);
        // Centring lines the 34-high bar and the text box up on one row.
        brightnessCell.VerticalAlignment = VerticalAlignment.Center;

        var brightness = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        brightness.Children.Add(brightnessLabel);
        brightness.Children.Add(brightnessBar);
        brightness.Children.Add(brightnessCell);

        var error = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12.5,
        };
        error.Classes.Add("bad");
        error[!TextBlock.TextProperty] = new Binding("ColourError");
        // Visibility has its own binding, so the wrapping text takes no space when there is no
        // error.
        error[!Visual.IsVisibleProperty] = new Binding("HasColourError");

        var content = new StackPanel { Spacing = 10 };
        content.Children.Add(pickers);
        content.Children.Add(brightness);
        content.Children.Add(error);

        var section = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Margin = new Thickness(0, 4, 0, 0),
            Padding = new Thickness(0, 12, 0, 2),
            Child = content,
        };
        // A resource observable keeps the top separator line in step if the VLine resource changes
        // after the section is built.
        section.Bind(Border.BorderBrushProperty, this.GetResourceObservable("VLine"));
        return section;
    }

    private StackPanel ChannelRow(string label, string path)
    {
        // The fixed 12-wide label keeps the three channel cells aligned in one column.
        var hint = new TextBlock
        {
            Text = label,
            Width = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        hint.Classes.Add("hint");

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        row.Children.Add(hint);
        row.Children.Add(Cell(path, 86));
        return row;
    }

    /// <summary>
    /// Used with width 86 for the channel cells and 76 for the brightness cell; the font follows
    /// the VMono resource through an observable, like the section border.
    /// </summary>
    private TextBox Cell(string path, double width)
    {
        var cell = new TextBox { Width = width };
        cell.Classes.Add("cell");
        cell[!TextBox.TextProperty] = new Binding(path);
        cell.Bind(TextBox.FontFamilyProperty, this.GetResourceObservable("VMono"));
        return cell;
    }

    /// <summary>
    /// Static because it needs no resource lookup from the view.
    /// </summary>
    private static TextBlock Caption(string text)
    {
        var caption = new TextBlock { Text = text };
        caption.Classes.Add("cap");
        return caption;
    }
}
