/*
 * Builds the editor's field rows in code rather than markup. Each builder returns a self-contained
 * Grid whose bindings name view-model members only by string, so a row shows whatever object
 * becomes its data context. The view itself holds no per-row state. A problem line and a hint line
 * sit under the value column and collapse when hidden.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Alrovio.App.Views;

/// <summary>
/// One generic, schema-driven editor. Each field is shown as a row with a label column and a value column; integer
/// fields get a value box with step buttons, choice fields a drop-down, and each row may carry a problem and a hint.
/// </summary>
public partial class EditorView : UserControl
{
    public EditorView() => InitializeComponent();

    /// <summary>
    /// Lays out three Auto rows: row 0 holds the label and the stepper, row 1 the problem, and row
    /// 2 the hint. A row with neither a problem nor a hint stays one line tall, because hidden
    /// children take no space in Auto rows.
    /// </summary>
    private static Control BuildIntegerRow()
    {
        // "128,*" fixes the label column at 128 pixels so the value columns of stacked rows line
        // up; the value column takes the remaining width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("128,*"),
            ColumnSpacing = 10,
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
        };

        // With no SetRow or SetColumn call, the label lands in row 0, column 0.
        grid.Children.Add(new TextBlock
        {
            Classes = { "rowlabel" },
            [!TextBlock.TextProperty] = new Binding("Label"),
        });

        var stepper = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
        };
        Grid.SetColumn(stepper, 1);
        grid.Children.Add(stepper);

        // The button greys out whenever the bound command's CanExecute returns false.
        stepper.Children.Add(new Button
        {
            Classes = { "icon" },
            Content = "−",
            [!Button.CommandProperty] = new Binding("DecrementCommand"),
        });

        // Text binds two-way by default in Avalonia, so typed input flows back to the Text member.
        var valueBox = new TextBox
        {
            Classes = { "cell", "int" },
            Width = 84,
            [!TextBox.TextProperty] = new Binding("Text"),
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        // Binding to the resource observable rather than reading the resource once lets the font
        // follow later changes to "VMono".
        valueBox.Bind(TemplatedControl.FontFamilyProperty, valueBox.GetResourceObservable("VMono"));
        stepper.Children.Add(valueBox);

        stepper.Children.Add(new Button
        {
            Classes = { "icon" },
            Content = "+",
            [!Button.CommandProperty] = new Binding("IncrementCommand"),
        });

        var problem = new TextBlock
        {
            Classes = { "problem" },
            [!TextBlock.TextProperty] = new Binding("Problem"),
            [!Visual.IsVisibleProperty] = new Binding("HasProblem"),
        };
        Grid.SetRow(problem, 1);
        Grid.SetColumn(problem, 1);
        grid.Children.Add(problem);

        var hint = new TextBlock
        {
            Classes = { "hint" },
            [!TextBlock.TextProperty] = new Binding("Hint"),
            [!Visual.IsVisibleProperty] = new Binding("HasHint"),
            TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetRow(hint, 2);
        Grid.SetColumn(hint, 1);
        grid.Children.Add(hint);

        return grid;
    }

    private static Control BuildChoiceRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("128,*"),
            ColumnSpacing = 10,
            RowDefinitions = new RowDefinitions("Auto,Auto"),
        };

        grid.Children.Add(new TextBlock
        {
            Classes = { "rowlabel" },
            [!TextBlock.TextProperty] = new Binding("Label"),
        });

        // SelectedItem binds two-way by default; past 420 pixels the drop-down list scrolls.
        var choices = new ComboBox
        {
            Classes = { "cell" },
            [!ItemsControl.ItemsSourceProperty] = new Binding("Options"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedOption"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MaxDropDownHeight = 420,
        };
        Grid.SetColumn(choices, 1);
        grid.Children.Add(choices);

        var hint = new TextBlock
        {
            Classes = { "hint" },
            [!TextBlock.TextProperty] = new Binding("Hint"),
            [!Visual.IsVisibleProperty] = new Binding("HasHint"),
            TextWrapping = TextWrapping.Wrap,
        };
        // The choice row has no problem line, so its hint sits directly in row 1.
        Grid.SetRow(hint, 1);
        Grid.SetColumn(hint, 1);
        grid.Children.Add(hint);

        return grid;
    }
}
