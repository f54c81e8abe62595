/*
 * Loads the editor view's layout from XAML and provides two static factories that build row
 * controls in code. Each factory returns a new Grid whose children bind by property name, so their
 * text and state come from whatever data context the row is given. No state is shared between
 * calls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Alrovio.App.Views;

public partial class EditorView : UserControl
{
    public EditorView() => AvaloniaXamlLoader.Load(this);

    internal static Control BuildFactRow()
    {
        // Column 0 is fixed at 128 so labels in stacked rows line up, and column 1 takes the
        // remaining width. Row 1 holds the optional hint under the value.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("128,*"),
            ColumnSpacing = 10,
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };

        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Top };
        label.Classes.Add("rowlabel");
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        grid.Children.Add(label);

        var value = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13 };
        Grid.SetColumn(value, 1);
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        grid.Children.Add(value);

        var hint = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Grid.SetRow(hint, 1);
        Grid.SetColumn(hint, 1);
        hint.Classes.Add("hint");
        hint.Bind(TextBlock.TextProperty, new Binding("Hint"));
        // Because row 1 is Auto-sized, hiding the hint when HasHint is false collapses the row to
        // a single line.
        hint.Bind(Visual.IsVisibleProperty, new Binding("HasHint"));
        grid.Children.Add(hint);

        return grid;
    }

    internal static Control BuildCheckRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8,
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };

        // Two labels share cell 0,0, and their IsVisible bindings are HasIssue and its negation,
        // so only one shows: the VGood-coloured label when there is no issue, the VWarn one
        // otherwise.
        var passedLabel = new TextBlock();
        passedLabel.Classes.Add("rowlabel");
        passedLabel.Bind(TextBlock.TextProperty, new Binding("Label"));
        // The brush is looked up as a resource through the control's ancestors and follows later
        // changes, so the colour appears once the row sits under something defining VGood.
        passedLabel.Bind(TextBlock.ForegroundProperty, passedLabel.GetResourceObservable("VGood"));
        passedLabel.Bind(Visual.IsVisibleProperty, new Binding("!HasIssue"));
        grid.Children.Add(passedLabel);

        var issueLabel = new TextBlock();
        issueLabel.Classes.Add("rowlabel");
        issueLabel.Bind(TextBlock.TextProperty, new Binding("Label"));
        issueLabel.Bind(TextBlock.ForegroundProperty, issueLabel.GetResourceObservable("VWarn"));
        issueLabel.Bind(Visual.IsVisibleProperty, new Binding("HasIssue"));
        grid.Children.Add(issueLabel);

        // The button is shown in both states, and clicking it runs GoToCommand from the data
        // context.
        var goButton = new Button { Content = "Go there" };
        Grid.SetColumn(goButton, 1);
        goButton.Classes.Add("outline");
        goButton.Classes.Add("small");
        goButton.Bind(Button.CommandProperty, new Binding("GoToCommand"));
        grid.Children.Add(goButton);

        var detail = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Grid.SetRow(detail, 1);
        // Spanning both columns lets the detail text wrap across the full row width, under the
        // button as well as the label.
        Grid.SetColumnSpan(detail, 2);
        detail.Classes.Add("hint");
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        grid.Children.Add(detail);

        return grid;
    }
}
