/*
 * Builds the editor's row controls in code rather than markup. Every binding is a path resolved
 * against the DataContext the row or item receives at run time, so the bound view models need
 * properties with these names. A choice row puts a labelled combo box over an optional hint and
 * indents any nested child rows beneath it. An area row lays its cells out in a wrapping strip
 * instead.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Alrovio.App.ViewModels;

namespace Alrovio.App.Views;

public partial class EditorView : UserControl
{
    private static Control BuildChoiceRow()
    {
        var panel = new StackPanel { Spacing = 8 };

        // The label column is fixed at 128 and the control column takes the rest, so labels line
        // up across rows built by both builders. Row 1 is reserved for the hint.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("128,*"),
            ColumnSpacing = 10,
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };
        panel.Children.Add(grid);

        var label = new TextBlock();
        grid.Children.Add(label);
        label.Classes.Add("rowlabel");
        label.Bind(TextBlock.TextProperty, new Binding("Label"));

        var combo = new ComboBox();
        grid.Children.Add(combo);
        Grid.SetColumn(combo, 1);
        combo.Classes.Add("cell");
        combo.Bind(ItemsControl.ItemsSourceProperty, new Binding("Choices"));
        // SelectedItem binds two-way by default in Avalonia, so picking an entry writes it back to
        // SelectedChoice.
        combo.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedChoice"));
        combo.HorizontalAlignment = HorizontalAlignment.Stretch;
        combo.MaxDropDownHeight = 460;
        // The template applies only to ChoiceItem entries and ignores its arguments. Each
        // generated TextBlock takes the item as DataContext.
        combo.ItemTemplate = new FuncDataTemplate<ChoiceItem>((_, _) => BuildChoiceItem());

        var hint = new TextBlock();
        grid.Children.Add(hint);
        // Placing the hint in column 1 keeps it under the combo box rather than under the label.
        // When HasHint is false, the Auto row collapses to zero height.
        Grid.SetRow(hint, 1);
        Grid.SetColumn(hint, 1);
        hint.Classes.Add("hint");
        hint.Bind(TextBlock.TextProperty, new Binding("Hint"));
        hint.Bind(Visual.IsVisibleProperty, new Binding("HasHint"));
        hint.TextWrapping = TextWrapping.Wrap;

        // No ItemTemplate is set, so child rows are drawn by whatever data templates Avalonia
        // finds for their types. The 12 left margin indents them under the parent row.
        var children = new ItemsControl();
        panel.Children.Add(children);
        children.Bind(ItemsControl.ItemsSourceProperty, new Binding("Children"));
        children.Bind(Visual.IsVisibleProperty, new Binding("HasChildren"));
        children.Margin = new Thickness(12, 0, 0, 0);
        children.ItemsPanel = new FuncTemplate<Panel>(() => new StackPanel { Spacing = 8 });

        return panel;
    }

    private static Control BuildChoiceItem()
    {
        var text = new TextBlock();
        // Reads Label from the ChoiceItem, which is the DataContext. Wrapping keeps long labels
        // inside the drop-down width.
        text.Bind(TextBlock.TextProperty, new Binding("Label"));
        text.TextWrapping = TextWrapping.Wrap;
        return text;
    }

    private static Control BuildAreaRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("128,*"),
            ColumnSpacing = 10,
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };

        var label = new TextBlock();
        grid.Children.Add(label);
        label.Classes.Add("rowlabel");
        label.Bind(TextBlock.TextProperty, new Binding("Label"));

        var cells = new ItemsControl();
        grid.Children.Add(cells);
        Grid.SetColumn(cells, 1);
        cells.Bind(ItemsControl.ItemsSourceProperty, new Binding("Cells"));
        // WrapPanel moves cells onto a new line when column 1 runs out of width, with 6 spacing
        // both ways.
        cells.ItemsPanel = new FuncTemplate<Panel>(() => new WrapPanel { ItemSpacing = 6, LineSpacing = 6 });
        cells.ItemTemplate = new FuncDataTemplate<AreaCell>((_, _) => BuildAreaCell());

        var hint = new TextBlock();
        grid.Children.Add(hint);
        Grid.SetRow(hint, 1);
        Grid.SetColumn(hint, 1);
        hint.Classes.Add("hint");
        hint.Bind(TextBlock.TextProperty, new Binding("Hint"));
        hint.Bind(Visual.IsVisibleProperty, new Binding("HasHint"));
        hint.TextWrapping = TextWrapping.Wrap;

        // Unlike the choice row, no outer panel is needed because area rows have no nested
        // children.
        return grid;
    }
}
