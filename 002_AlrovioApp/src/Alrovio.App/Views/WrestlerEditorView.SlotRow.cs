/*
 * Builds, entirely in code, the visual row for one input slot: a rounded border holding a
 * four-column grid of input chips, a label, a move button and a preview button, with a warning
 * line beneath. Every displayed value, style class and command comes from a binding by property
 * name, so the row shows whatever slot object becomes its DataContext. The move button carries a
 * flyout whose content is bound to the slot's Picker and whose opening and closing go to
 * OnPickerOpened and OnPickerClosed. Tags inside the move button share one cell and their
 * visibility bindings decide which show.
 */
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Alrovio.App.Services;
using Alrovio.App.ViewModels;
using Alrovio.Engine;

namespace Alrovio.App.Views;

public partial class WrestlerEditorView : UserControl
{
    /// <summary>One input slot: its chips, its label, the move it plays and a preview button.</summary>
    private Control BuildSlotRow()
    {
        // The negative horizontal margin cancels the horizontal padding, so the highlighted
        // background reaches 6 px into the gutter on each side while the content stays where it
        // would be without the border.
        var row = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 3),
            Margin = new Thickness(-6, 0),
        };
        row.Classes.Add("slotrow");
        // Adds the "on" class while IsOn is true and removes it when false, letting styles that
        // select on both classes restyle the active row.
        row.BindClass("on", new Binding("IsOn"), null);
        row.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));

        // Columns are 118 px for chips, 170 px for the label, the remaining width for the move
        // button and auto width for the preview button; the second row holds only the warning.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("118,170,*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 10,
        };
        row.Child = grid;

        // Chip layout and appearance come from BuildChipPanel and BuildChip, which turns each
        // InputChip in the bound Chips collection into a control.
        var chips = new ItemsControl
        {
            VerticalAlignment = VerticalAlignment.Center,
            ItemsPanel = new FuncTemplate<Panel?>(BuildChipPanel),
            ItemTemplate = new FuncDataTemplate<InputChip>((chip, _) => BuildChip(chip)),
        };
        chips.Bind(ItemsControl.ItemsSourceProperty, new Binding("Chips"));
        grid.Children.Add(chips);

        var label = new TextBlock
        {
            FontSize = 12.5,
            Foreground = new ImmutableSolidColorBrush(0xFFC9C9CE),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(label, 1);
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        grid.Children.Add(label);

        // The move button takes the star column, so its width grows and shrinks with the row; the
        // "missing" class lets styles flag a move that could not be resolved.
        var moveBox = new Button();
        Grid.SetColumn(moveBox, 2);
        moveBox.Classes.Add("movebox");
        moveBox.BindClass("on", new Binding("IsOn"), null);
        moveBox.BindClass("missing", new Binding("IsMissing"), null);
        moveBox.Bind(Button.CommandProperty, new Binding("PickCommand"));
        moveBox.Bind(ToolTip.TipProperty, new Binding("MoveTip"));

        var picker = new ContentControl();
        picker.Bind(ContentControl.ContentProperty, new Binding("Picker"));
        // Opens below the button, aligned with its left edge; the "picker" class is applied to the
        // flyout's presenter rather than to the button.
        var flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        flyout.Opened += OnPickerOpened;
        flyout.Closed += OnPickerClosed;
        flyout.FlyoutPresenterClasses.Add("picker");
        flyout.Content = picker;
        moveBox.Flyout = flyout;

        // The star column gives the move name whatever space the dot, tags and chevron leave,
        // which is what makes its ellipsis trimming take effect.
        var moveGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            ColumnSpacing = 8,
        };
        moveBox.Content = moveGrid;

        var changedDot = new Ellipse
        {
            Width = 7,
            Height = 7,
            Fill = new ImmutableSolidColorBrush(0xFFF0C060),
            VerticalAlignment = VerticalAlignment.Center,
        };
        changedDot.Bind(Visual.IsVisibleProperty, new Binding("IsChanged"));
        moveGrid.Children.Add(changedDot);

        var moveName = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(moveName, 1);
        moveName.Bind(TextBlock.TextProperty, new Binding("MoveName"));
        // The "leftout" class lets styles mark the name differently while IsLeftOut is true.
        moveName.BindClass("leftout", new Binding("IsLeftOut"), null);
        moveGrid.Children.Add(moveName);

        // A plain Panel draws all its children in the same spot instead of side by side, so if
        // more than one tag flag is true at once the tags overlap.
        var tags = new Panel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(tags, 2);
        moveGrid.Children.Add(tags);

        var gameTag = new TextBlock
        {
            Text = "game",
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(0xFF8C8C94),
        };
        gameTag.Bind(Visual.IsVisibleProperty, new Binding("IsGame"));
        tags.Children.Add(gameTag);

        var customTag = new Border
        {
            BorderBrush = new ImmutableSolidColorBrush(0xFF2F6B47),
            Child = new TextBlock
            {
                Text = "custom",
                FontSize = 11,
                Foreground = new ImmutableSolidColorBrush(0xFF8FE3B0),
            },
        };
        customTag.Classes.Add("srctag");
        customTag.Bind(Visual.IsVisibleProperty, new Binding("IsCustom"));
        tags.Children.Add(customTag);

        var sourceText = new TextBlock
        {
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(0xFF6FB3FF),
        };
        sourceText.Bind(TextBlock.TextProperty, new Binding("Source"));
        var sourceTag = new Border
        {
            BorderBrush = new ImmutableSolidColorBrush(0xFF3D5F8F),
            Child = sourceText,
        };
        sourceTag.Classes.Add("srctag");
        sourceTag.Bind(Visual.IsVisibleProperty, new Binding("HasSource"));
        tags.Children.Add(sourceTag);

        // FindResource is resolved once, when the row is built; if the key is absent or the value
        // is not a brush, the cast yields null and no brush is set.
        var missingTag = new Border
        {
            BorderBrush = this.FindResource("VBadLine") as IBrush,
            Child = new TextBlock
            {
                Text = "not found",
                FontSize = 11,
                Foreground = this.FindResource("VBadText") as IBrush,
            },
        };
        missingTag.Classes.Add("srctag");
        missingTag.Bind(Visual.IsVisibleProperty, new Binding("IsMissing"));
        tags.Children.Add(missingTag);

        var chevron = new TextBlock
        {
            Text = "⌄",
            Foreground = new ImmutableSolidColorBrush(0xFF8C8C94),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(chevron, 3);
        moveGrid.Children.Add(chevron);

        grid.Children.Add(moveBox);

        // The closed three-point path is stretched uniformly into an 11 by 11 box, keeping its
        // proportions whatever size the button gives it.
        var preview = new Button
        {
            Content = new Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse("M1,0 L11,6 L1,12 Z"),
                Fill = this.FindResource("VText") as IBrush,
                Width = 11,
                Height = 11,
                Stretch = Stretch.Uniform,
            },
        };
        Grid.SetColumn(preview, 3);
        preview.Classes.Add("icon");
        preview.Bind(Button.CommandProperty, new Binding("PreviewCommand"));
        ToolTip.SetTip(preview, "Play it in the preview");
        grid.Children.Add(preview);

        // Placed on the second grid row and spanning columns 1 to 3, so the warning starts under
        // the label and never under the chips; it shows only while HasWarning is true.
        var warning = new TextBlock
        {
            FontSize = 12,
            Foreground = this.FindResource("VBadText") as IBrush,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0),
        };
        Grid.SetRow(warning, 1);
        Grid.SetColumn(warning, 1);
        Grid.SetColumnSpan(warning, 3);
        warning.Bind(TextBlock.TextProperty, new Binding("Warning"));
        warning.Bind(Visual.IsVisibleProperty, new Binding("HasWarning"));
        grid.Children.Add(warning);

        return row;
    }
}
