/*
 * Builds the editor's choice rows in code rather than markup. Every visible value comes from
 * bindings against the row's data context: Label, Choices, SelectedChoice, Hint and HasHint. The
 * combo box renders each entry through BuildChoiceItem, which binds to a ChoiceItem. Its IsHeader
 * and IsOption flags decide whether the entry shows as a group caption or as a pose option.
 */
using Alrovio.App.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Alrovio.App.Views;

public partial class EditorView : UserControl
{
    // Choice row: caption | drop-down, with an optional hint under the drop-down.
    private static Grid BuildChoiceRow()
    {
        // The caption column is fixed at 128 and the drop-down takes the remaining width. The
        // second Auto row exists only for the hint.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("128,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 10,
        };

        var label = new TextBlock();
        label.Classes.Add("rowlabel");
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        grid.Children.Add(label);

        var combo = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MaxDropDownHeight = 520,
            ItemTemplate = new FuncDataTemplate<ChoiceItem>((_, _) => BuildChoiceItem()),
        };
        Grid.SetColumn(combo, 1);
        combo.Classes.Add("cell");
        combo.Bind(ItemsControl.ItemsSourceProperty, new Binding("Choices"));
        combo.Bind(ComboBox.SelectedItemProperty, new Binding("SelectedChoice"));
        grid.Children.Add(combo);

        var hint = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetRow(hint, 1);
        Grid.SetColumn(hint, 1);
        hint.Classes.Add("hint");
        hint.Bind(TextBlock.TextProperty, new Binding("Hint"));
        // When HasHint is false the hint is hidden, so the Auto second row collapses.
        hint.Bind(Visual.IsVisibleProperty, new Binding("HasHint"));
        grid.Children.Add(hint);

        return grid;
    }

    // Drop-down item: either a group header or a pose thumbnail with its caption.
    private static Control BuildChoiceItem()
    {
        // A Panel stacks the header and the option row in one cell. Only the one whose flag is
        // true is shown.
        var panel = new Panel();

        var header = new TextBlock
        {
            FontSize = 10.5,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 6, 0, 0),
        };
        header.Bind(TextBlock.TextProperty, new Binding("Label"));
        header.Bind(Visual.IsVisibleProperty, new Binding("IsHeader"));
        // If VText2 is missing or is not a brush, the header keeps its default foreground.
        if (Application.Current?.TryFindResource("VText2", out var fg) == true && fg is IBrush brush)
            header.Foreground = brush;
        panel.Children.Add(header);

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        row.Bind(Visual.IsVisibleProperty, new Binding("IsOption"));

        var thumb = new PoseThumb
        {
            Width = 40,
            Height = 28,
        };
        thumb.Bind(PoseThumb.LinesProperty, new Binding("PoseLines"));
        // Without a pose, the thumbnail is hidden and the caption moves to the left.
        thumb.Bind(Visual.IsVisibleProperty, new Binding("HasPose"));
        row.Children.Add(thumb);

        var text = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        text.Bind(TextBlock.TextProperty, new Binding("Label"));
        row.Children.Add(text);

        panel.Children.Add(row);
        return panel;
    }
}
