/*
 * Builds the visual tree for one keyframe row entirely in code: a header line, a details grid
 * shown only while expanded, and an error line. Every shown value and every button action is a
 * binding resolved against the row's data context, so the row holds no state of its own. The Hint
 * and Cell helpers make the label and text-box cells that fill the details grid.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;

namespace Alrovio.App.Views;

public partial class FlyInEditorView : UserControl
{
    /// <summary>Builds one keyframe row: a header with jump, summary, toggle and remove,
    /// an expandable grid of editable fields, and an error line.</summary>
    private static Control BuildKeyRow()
    {
        var row = new Border { Classes = { "keyrow" } };
        // BindClass adds the "on" style class while IsCurrent is true and removes it when false,
        // so styles selecting that class can mark the current keyframe.
        row.BindClass("on", new Binding("IsCurrent"), null);

        var body = new StackPanel { Spacing = 6 };
        row.Child = body;

        // Column 0 is a fixed 92 for the jump button, column 1 is a star column for the summary,
        // column 2 is Auto for the expand toggle, and column 3 is a fixed 20 for the remove glyph.
        // With spacing 6, the summary gets the row width minus 92, 20, the toggle's width and 18
        // of gaps.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("92,*,Auto,20"),
            ColumnSpacing = 6,
        };
        body.Children.Add(header);

        var goButton = new Button
        {
            Classes = { "keygo" },
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        goButton.Bind(Button.CommandProperty, new Binding("GoToCommand"));

        var goContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // An 8×8 square rotated 45 degrees, so it draws as a diamond marker in front of the title.
        goContent.Children.Add(new Border
        {
            Width = 8,
            Height = 8,
            Background = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFF2994A)),
            RenderTransform = TransformOperations.Parse("rotate(45deg)"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        var title = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        goContent.Children.Add(title);
        goButton.Content = goContent;
        // The jump button is given no column, so it sits in column 0, the fixed 92-wide one.
        header.Children.Add(goButton);

        // The ellipsis trimming cuts a long summary to fit the star column instead of letting it
        // push the toggle and remove buttons aside.
        var summary = new TextBlock
        {
            FontSize = 13,
            Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFC8C8CC)),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(summary, 1);
        summary.Bind(TextBlock.TextProperty, new Binding("Summary"));
        header.Children.Add(summary);

        var toggleButton = new Button { Classes = { "outline", "small" } };
        Grid.SetColumn(toggleButton, 2);
        // The toggle's label comes from ExpandLabel, so the data context supplies the text for
        // both the collapsed and expanded states.
        toggleButton.Bind(ContentControl.ContentProperty, new Binding("ExpandLabel"));
        toggleButton.Bind(Button.CommandProperty, new Binding("ToggleExpandCommand"));
        header.Children.Add(toggleButton);

        var removeButton = new Button
        {
            Content = "✕",
            Background = new ImmutableSolidColorBrush(Color.FromUInt32(0x00FFFFFF)),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF9A9AA2)),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(removeButton, 3);
        removeButton.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
        header.Children.Add(removeButton);

        // The details grid has a 70-wide label column and a field column, plus four Auto rows, one
        // per field group.
        var details = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("70,*"),
            ColumnSpacing = 6,
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
            RowSpacing = 4,
        };
        // When IsExpanded is false, the details are only hidden, so the text boxes and their
        // bindings stay in the tree between toggles.
        details.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
        body.Children.Add(details);

        // Hint sets only the row, so each label lands in column 0 of its row.
        details.Children.Add(Hint("frame", 0));
        var frameBox = Cell("FrameText");
        Grid.SetColumn(frameBox, 1);
        // The frame box is fixed at 70 and left-aligned, so it does not stretch across the star
        // column.
        frameBox.Width = 70;
        frameBox.HorizontalAlignment = HorizontalAlignment.Left;
        details.Children.Add(frameBox);

        details.Children.Add(Hint("eye", 1));
        var eyeBox = Cell("EyeText");
        Grid.SetRow(eyeBox, 1);
        Grid.SetColumn(eyeBox, 1);
        details.Children.Add(eyeBox);

        details.Children.Add(Hint("looks at", 2));
        var targetBox = Cell("TargetText");
        Grid.SetRow(targetBox, 2);
        Grid.SetColumn(targetBox, 1);
        details.Children.Add(targetBox);

        details.Children.Add(Hint("roll, zoom", 3));
        // Row 3 holds two fields, so they share a horizontal panel placed in the single field
        // cell.
        var rollZoom = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        Grid.SetRow(rollZoom, 3);
        Grid.SetColumn(rollZoom, 1);
        var rollBox = Cell("RollText");
        rollBox.Width = 80;
        rollZoom.Children.Add(rollBox);
        var zoomBox = Cell("ZoomText");
        zoomBox.Width = 80;
        rollZoom.Children.Add(zoomBox);
        details.Children.Add(rollZoom);

        var error = new TextBlock
        {
            Classes = { "bad" },
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12.5,
        };
        error.Bind(TextBlock.TextProperty, new Binding("Error"));
        // Because visibility follows HasError, the error line takes up no space when there is no
        // error.
        error.Bind(Visual.IsVisibleProperty, new Binding("HasError"));
        body.Children.Add(error);

        return row;
    }

    /// <summary>
    /// Makes a "hint"-styled label and sets only its grid row, leaving the column at its default of
    /// 0.
    /// </summary>
    private static TextBlock Hint(string text, int row)
    {
        var hint = new TextBlock
        {
            Classes = { "hint" },
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetRow(hint, row);
        return hint;
    }

    /// <summary>
    /// Makes a "cell"-styled text box whose Text is bound to the given path, which is two-way by
    /// default for TextBox, so edits flow back to that property.
    /// </summary>
    private static TextBox Cell(string path)
    {
        var cell = new TextBox { Classes = { "cell" } };
        cell.Bind(TextBox.TextProperty, new Binding(path));
        // The font comes from the VMono resource through an observable, so it resolves once the
        // box sits where that resource is reachable and follows any change to it.
        cell.Bind(TemplatedControl.FontFamilyProperty, cell.GetResourceObservable("VMono"));
        return cell;
    }
}
