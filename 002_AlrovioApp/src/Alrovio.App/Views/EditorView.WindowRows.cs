/*
 * Builds in code the card that shows one window row: a header of dropdown pickers and a remove
 * button, a from/to frame range, then a note and a problem line. Every control binds by property
 * path, such as Kind, FromText or RemoveCommand, against the card's data context, so the card
 * keeps no state of its own. The helper methods each make one kind of cell control with shared
 * style classes. The pickers can hide themselves through an optional visibility binding.
 */
using System.Collections;
using Alrovio.App.Theme;
using Alrovio.App.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Alrovio.App.Views;

/// <summary>The editor panel. Each window row is drawn as a card that holds
/// its pickers, its frame range, a note and any problem.</summary>
public partial class EditorView : UserControl
{
    public EditorView() => InitializeComponent();

    /// <summary>Builds the card for one window row; it binds to the row it is shown for.</summary>
    private Border BuildWindowRow()
    {
        var body = new StackPanel { Spacing = 5 };
        // The border brush comes from the VRowLine resource; if that is missing or not a brush,
        // the as cast leaves it null.
        var card = new Border
        {
            Padding = new Thickness(8),
            CornerRadius = new CornerRadius(6),
            Background = new SolidColorBrush(Color.FromUInt32(0xFF1F1F22)),
            BorderBrush = this.FindResource("VRowLine") as IBrush,
            BorderThickness = new Thickness(1),
            Child = body,
        };

        // The star column gives the pickers all spare width, and the Auto column sizes to the
        // remove button.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 6,
        };
        var pickers = new WrapPanel { ItemSpacing = 6, LineSpacing = 5 };
        // Kind passes null for visible, so it is always shown, while Rope and By follow ShowsRope
        // and ShowsBy.
        pickers.Children.Add(Picker(WindowRow.Kinds, "Kind", null, 130, "What the window does"));
        pickers.Children.Add(Picker(WindowRow.Ropes, "Rope", "ShowsRope", 120, "Which ropes bend"));
        pickers.Children.Add(Picker(WindowRow.Bys, "By", "ShowsBy", 110, "By which hand or foot"));
        header.Children.Add(pickers);

        var remove = new Button { Content = "✕", VerticalAlignment = VerticalAlignment.Top };
        remove.Classes.Add("icon");
        // The pickers stay in the default column 0, and this moves the button into the Auto
        // column.
        Grid.SetColumn(remove, 1);
        remove.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
        ToolTip.SetTip(remove, "Remove this window");
        header.Children.Add(remove);
        body.Children.Add(header);

        var range = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // MinWidth keeps the from box from shifting when the hint text is short.
        var fromHint = new TextBlock { VerticalAlignment = VerticalAlignment.Center, MinWidth = 34 };
        fromHint.Classes.Add("hint");
        fromHint.Bind(TextBlock.TextProperty, new Binding("FromHint"));
        range.Children.Add(fromHint);
        range.Children.Add(FrameBox("FromText"));
        range.Children.Add(PickButton("from"));
        // The left margin adds to the panel spacing, which sets the to group apart from the from
        // group.
        var toHint = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
        toHint.Classes.Add("hint");
        toHint.Bind(TextBlock.TextProperty, new Binding("ToHint"));
        range.Children.Add(toHint);
        range.Children.Add(FrameBox("ToText"));
        range.Children.Add(PickButton("to"));
        body.Children.Add(range);

        var note = new TextBlock { TextWrapping = TextWrapping.Wrap };
        note.Classes.Add("hint");
        note.Bind(TextBlock.TextProperty, new Binding("Note"));
        // The note is hidden whenever HasNote is false, and the problem line below works the same
        // way with HasProblem.
        note.Bind(Visual.IsVisibleProperty, new Binding("HasNote"));
        body.Children.Add(note);

        var problem = new TextBlock();
        problem.Classes.Add("problem");
        problem.Bind(TextBlock.TextProperty, new Binding("Problem"));
        problem.Bind(Visual.IsVisibleProperty, new Binding("HasProblem"));
        body.Children.Add(problem);

        return card;
    }

    /// <summary>
    /// Binds SelectedItem to the given path and binds visibility only when a path is given.
    /// </summary>
    private static ComboBox Picker(IEnumerable items, string selected, string? visible, double minWidth, string tip)
    {
        var box = new ComboBox { ItemsSource = items, MinWidth = minWidth };
        box.Classes.Add("cell");
        box.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(selected));
        if (visible != null)
            box.Bind(Visual.IsVisibleProperty, new Binding(visible));
        ToolTip.SetTip(box, tip);
        return box;
    }

    /// <summary>
    /// This is an instance method because it looks up the VMono resource, and it keeps the default
    /// font if that lookup fails.
    /// </summary>
    private TextBox FrameBox(string path)
    {
        var box = new TextBox { Width = 60, HorizontalContentAlignment = HorizontalAlignment.Center };
        box.Classes.Add("cell");
        box.Bind(TextBox.TextProperty, new Binding(path));
        if (this.FindResource("VMono") is FontFamily mono)
            box.FontFamily = mono;
        return box;
    }

    private static Button PickButton(string end)
    {
        // Tag records which end, from or to, the button serves.
        var pick = new Button { Content = "▾", Tag = end };
        pick.Classes.Add("icon");
        pick.Classes.Add("pick");
        ToolTip.SetTip(pick, "Pick a frame: the moments, the original usual, the playhead");
        return pick;
    }
}
