/*
 * Builds two Avalonia grid rows for the wrestler editor, each with a fixed label column beside a
 * stretching input column. Every shown value is bound by property name to the row's inherited data
 * context rather than set directly. The plain row binds Label, Value, MaxLength, Hint and HasHint.
 * The counted row binds Text and MaxChars and adds a counter line. Neither method sets a
 * DataContext, so the bindings resolve against whatever object the row is placed under.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace Alrovio.App.Views;

public partial class WrestlerEditorView : UserControl
{
    /// <summary>
    /// Label, single-line text cell and an optional wrapping hint below the cell.
    /// </summary>
    private Grid BuildTextFieldRow()
    {
        // "170,*" fixes the label column at 170 pixels and gives the cell the remaining width. The
        // second Auto row holds the hint, so it sits under the cell only.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("170,*"),
            ColumnSpacing = 10,
            RowDefinitions = new RowDefinitions("Auto,Auto"),
        };

        var label = new TextBlock();
        label.Classes.Add("rowlabel");
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        grid.Children.Add(label);

        var cell = new TextBox();
        Grid.SetColumn(cell, 1);
        cell.Classes.Add("cell");
        cell.Bind(TextBox.TextProperty, new Binding("Value"));
        // The TextBox itself refuses input past this length. In Avalonia, a MaxLength of 0 means
        // no limit.
        cell.Bind(TextBox.MaxLengthProperty, new Binding("MaxLength"));
        grid.Children.Add(cell);

        var hint = new TextBlock();
        Grid.SetRow(hint, 1);
        Grid.SetColumn(hint, 1);
        hint.Classes.Add("hint");
        hint.Bind(TextBlock.TextProperty, new Binding("Hint"));
        // When HasHint is false, the hint is hidden and its Auto row collapses to zero height.
        hint.Bind(IsVisibleProperty, new Binding("HasHint"));
        hint.TextWrapping = TextWrapping.Wrap;
        grid.Children.Add(hint);

        return grid;
    }

    /// <summary>
    /// Label, text cell, a counter line shown in the warning colour when over the limit
    /// and in the normal hint style otherwise, and an optional wrapping hint.
    /// </summary>
    private Grid BuildCountedTextFieldRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("170,*"),
            ColumnSpacing = 10,
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
        };

        var label = new TextBlock();
        label.Classes.Add("rowlabel");
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        grid.Children.Add(label);

        var cell = new TextBox();
        Grid.SetColumn(cell, 1);
        cell.Classes.Add("cell");
        cell.Bind(TextBox.TextProperty, new Binding("Text"));
        cell.Bind(TextBox.MaxLengthProperty, new Binding("MaxChars"));
        grid.Children.Add(cell);

        // The warning and the counter share row 1 and the same CounterText. Their opposite
        // IsOverLimit bindings mean only one of them shows at a time.
        var warning = new TextBlock();
        Grid.SetRow(warning, 1);
        Grid.SetColumn(warning, 1);
        warning.Classes.Add("hint");
        warning.Bind(TextBlock.TextProperty, new Binding("CounterText"));
        warning.FontSize = 12;
        // The brush is looked up once, while the row is built. If VWarn is missing or is not a
        // brush, the warning keeps the hint class styling.
        if (this.TryFindResource("VWarn", out var warn) && warn is IBrush warnBrush)
            warning.Foreground = warnBrush;
        warning.Bind(IsVisibleProperty, new Binding("IsOverLimit"));
        grid.Children.Add(warning);

        var counter = new TextBlock();
        Grid.SetRow(counter, 1);
        Grid.SetColumn(counter, 1);
        counter.Classes.Add("hint");
        counter.Bind(TextBlock.TextProperty, new Binding("CounterText"));
        counter.FontSize = 12;
        // The leading "!" is Avalonia's binding negation, so the counter shows only while
        // IsOverLimit is false.
        counter.Bind(IsVisibleProperty, new Binding("!IsOverLimit"));
        grid.Children.Add(counter);

        var hint = new TextBlock();
        Grid.SetRow(hint, 2);
        Grid.SetColumn(hint, 1);
        hint.Classes.Add("hint");
        hint.Bind(TextBlock.TextProperty, new Binding("Hint"));
        hint.Bind(IsVisibleProperty, new Binding("HasHint"));
        hint.TextWrapping = TextWrapping.Wrap;
        grid.Children.Add(hint);

        return grid;
    }
}
