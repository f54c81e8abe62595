/*
 * Builds the row used for each numeric field in the wrestler editor: a label, a minus/plus stepper
 * around a text box, an optional hint and an optional problem message. NumberFieldTemplate calls
 * BuildNumberField for each item. Every control binds by property name against that item as its
 * data context, so the item must supply Label, Text, MaxLength, Hint, HasHint, Problem, HasProblem
 * and the two step commands.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Alrovio.App.Views;

public partial class WrestlerEditorView : UserControl
{
    public WrestlerEditorView() => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// Both lambda arguments are discarded and each call returns a new control tree, because one
    /// control instance cannot appear in several places; the item's values reach the controls later
    /// through the data context.
    /// </summary>
    public static FuncDataTemplate<object> NumberFieldTemplate { get; } =
        new((_, _) => BuildNumberField());

    private static Control BuildNumberField()
    {
        // Column 0 is fixed at 170 so labels line up from row to row, column 1 sizes to fit the
        // stepper, and column 2 takes the remaining width for the hint.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("170,Auto,*"),
            ColumnSpacing = 10,
            RowDefinitions = new RowDefinitions("Auto,Auto"),
        };

        var label = new TextBlock();
        label.Classes.Add("rowlabel");
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        grid.Children.Add(label);

        var stepper = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
        };
        Grid.SetColumn(stepper, 1);
        grid.Children.Add(stepper);

        var decrement = new Button { Content = "−" };
        decrement.Classes.Add("icon");
        decrement.Bind(Button.CommandProperty, new Binding("DecrementCommand"));
        stepper.Children.Add(decrement);

        var valueBox = new TextBox
        {
            Width = 64,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        valueBox.Classes.Add("cell");
        valueBox.Classes.Add("int");
        valueBox.Classes.Add("digits");
        valueBox.Bind(TextBox.TextProperty, new Binding("Text"));
        valueBox.Bind(TextBox.MaxLengthProperty, new Binding("MaxLength"));
        // The font is looked up as the VMono resource from the box's place in the visual tree, so
        // it applies once the box is attached and follows later changes to that resource.
        valueBox.Bind(TemplatedControl.FontFamilyProperty, valueBox.GetResourceObservable("VMono"));
        stepper.Children.Add(valueBox);

        var increment = new Button { Content = "+" };
        increment.Classes.Add("icon");
        increment.Bind(Button.CommandProperty, new Binding("IncrementCommand"));
        stepper.Children.Add(increment);

        var hint = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(hint, 2);
        hint.Classes.Add("hint");
        hint.Bind(TextBlock.TextProperty, new Binding("Hint"));
        hint.Bind(Visual.IsVisibleProperty, new Binding("HasHint"));
        grid.Children.Add(hint);

        var problem = new TextBlock();
        Grid.SetRow(problem, 1);
        Grid.SetColumn(problem, 1);
        // Spanning columns 1 and 2 of row 1 puts the message under the stepper and hint and leaves
        // the label column empty.
        Grid.SetColumnSpan(problem, 2);
        problem.Classes.Add("problem");
        problem.Bind(TextBlock.TextProperty, new Binding("Problem"));
        problem.Bind(Visual.IsVisibleProperty, new Binding("HasProblem"));
        grid.Children.Add(problem);

        return grid;
    }
}
