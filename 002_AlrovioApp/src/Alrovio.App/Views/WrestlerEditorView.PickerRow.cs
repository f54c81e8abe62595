/*
 * Builds one editor row as a grid with three columns and two rows, with no stored state: every
 * visible value comes from bindings to the row's inherited data context (Label, Choices, Selected,
 * PreviewCommand, CanPreview, Hint, HasHint).
 */
using Alrovio.App.Styling;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Alrovio.App.Views;

/// <summary>
/// One picker row of the editor. It shows a label on the left and a drop-down of
/// choices in the middle. A play button previews the pick, and an optional hint
/// sits under the drop-down.
/// </summary>
public partial class WrestlerEditorView : UserControl
{
    private static Control BuildPickerRow()
    {
        // The label column has a fixed width of 180 pixels, the picker takes the remaining width,
        // and the play button gets only the space it needs; the second row is used only by the
        // hint.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(180, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto),
            },
            RowDefinitions = new RowDefinitions
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
            },
        };

        var label = new TextBlock();
        // With no column or row set, the label sits in column 0, row 0.
        label.Classes.Add("rowlabel");
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        row.Children.Add(label);

        var picker = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MaxDropDownHeight = 420,
        };
        Grid.SetColumn(picker, 1);
        picker.Classes.Add("cell");
        picker.Bind(ItemsControl.ItemsSourceProperty, new Binding("Choices"));
        // SelectedItem binds two-way by default, so choosing an item writes it back to Selected.
        picker.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Selected"));
        row.Children.Add(picker);

        var play = new Button
        {
            Margin = new Thickness(10, 0, 0, 0),
        };
        Grid.SetColumn(play, 2);
        play.Classes.Add("icon");
        play.Bind(Button.CommandProperty, new Binding("PreviewCommand"));
        // When CanPreview is false the button is hidden, and its auto-sized column then collapses
        // to nothing.
        play.Bind(Visual.IsVisibleProperty, new Binding("CanPreview"));
        ToolTip.SetTip(play, "Play it in the preview");

        var glyph = new Path
        {
            Data = Geometry.Parse("M1,0 L11,6 L1,12 Z"),
            Width = 11,
            Height = 11,
            Stretch = Stretch.Uniform,
        };
        // The fill follows the VText resource, so it updates whenever that resource changes.
        glyph.Bind(Shape.FillProperty, glyph.GetResourceObservable("VText"));
        play.Content = glyph;
        row.Children.Add(play);

        var hint = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetRow(hint, 1);
        // Placing the hint in column 1 aligns it under the drop-down, not under the label.
        Grid.SetColumn(hint, 1);
        hint.Classes.Add("hint");
        hint.Bind(TextBlock.TextProperty, new Binding("Hint"));
        hint.Bind(Visual.IsVisibleProperty, new Binding("HasHint"));
        row.Children.Add(hint);

        return row;
    }
}
