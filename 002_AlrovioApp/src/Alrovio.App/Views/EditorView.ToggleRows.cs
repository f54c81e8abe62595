/*
 * Builds two kinds of editor rows in code, a label with a drop-down and a label with an on/off
 * switch. Neither builder sets a DataContext, so every binding resolves against whatever object
 * the returned control inherits, which must expose Label plus either Options and Selected or IsOn,
 * Hint and HasHint.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Alrovio.App.ViewModels;

namespace Alrovio.App.Views;

public partial class EditorView : UserControl
{
    /// <summary>
    /// Throws InvalidCastException if DataContext is some other type, and yields null when
    /// DataContext is null.
    /// </summary>
    public EditorVm VM => (EditorVm)DataContext!;

    // Inline choice: a hint label followed by a compact drop-down.
    private static Control BuildChoiceRow()
    {
        var label = new TextBlock
        {
            Classes = { "hint" },
            VerticalAlignment = VerticalAlignment.Center
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));

        var choice = new ComboBox
        {
            Classes = { "cell" },
            MinWidth = 58
        };
        choice.Bind(ItemsControl.ItemsSourceProperty, new Binding("Options"));
        // Selected is bound to the item itself, so it must match an entry in Options.
        choice.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Selected"));

        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Children = { label, choice }
        };
    }

    // Labelled on/off row with an optional wrapped hint below the switch.
    private static Control BuildToggleRow()
    {
        var label = new TextBlock
        {
            Classes = { "rowlabel" }
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));

        var toggle = new ToggleSwitch
        {
            OnContent = "on",
            OffContent = "off",
            FontSize = 12.5
        };
        // Without the column setting the switch would sit on top of the label in column 0.
        Grid.SetColumn(toggle, 1);
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsOn"));

        var hint = new TextBlock
        {
            Classes = { "hint" },
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetRow(hint, 1);
        Grid.SetColumn(hint, 1);
        hint.Bind(TextBlock.TextProperty, new Binding("Hint"));
        // When HasHint is false, the hidden hint leaves the Auto second row with zero height.
        hint.Bind(Visual.IsVisibleProperty, new Binding("HasHint"));

        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("128,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 10,
            Children = { label, toggle, hint }
        };
    }
}
