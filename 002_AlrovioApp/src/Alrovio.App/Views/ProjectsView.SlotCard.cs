/*
 * Builds the visual row for a single project slot: a button whose content is a four-column grid
 * holding a preview thumbnail, a title and body text, an area label and a drag grip. Every element
 * binds to the slot item set as its DataContext. A click runs the hosting view's command with the
 * item as its parameter. The grip sends pointer press, move and release to the view's drag
 * handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Alrovio.App.ViewModels;

namespace Alrovio.App.Views;

public partial class ProjectsView : UserControl
{
    private Control BuildSlotCard()
    {
        var card = new Button { Classes = { "slotrow" }, Margin = new Thickness(0, 0, 0, 5) };
        // Adds the "on" style class while the item's IsSelected is true, so styles can highlight
        // the selected row.
        card.BindClass("on", new global::Avalonia.Data.Binding(nameof(ProjectsViewModel.SlotItem.IsSelected)), null!);
        // The card's own DataContext is the slot item, so the command is taken from the nearest
        // UserControl ancestor's DataContext instead.
        card[!Button.CommandProperty] = new global::Avalonia.Data.Binding("DataContext.HandleClickCommand")
        {
            RelativeSource = new global::Avalonia.Data.RelativeSource(global::Avalonia.Data.RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        };
        // A Binding with no path yields the DataContext itself, so the command receives the
        // SlotItem.
        card[!Button.CommandParameterProperty] = new global::Avalonia.Data.Binding();

        // Columns are thumbnail, text taking the remaining width, area label and grip.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            ColumnSpacing = 10,
        };
        card.Content = grid;

        // ClipToBounds with UniformToFill crops the preview to the box instead of letterboxing it.
        var thumbBorder = new Border
        {
            Width = PageSides, Height = 32, CornerRadius = new CornerRadius(4), Background = new SolidColorBrush(Color.FromRgb(20, 20, 22)), ClipToBounds = true, VerticalAlignment = VerticalAlignment.Center,
            Child = new Image { [!Image.SourceProperty] = new global::Avalonia.Data.Binding(nameof(ProjectsViewModel.SlotItem.PreviewThumb)), Stretch = Stretch.UniformToFill }
        };
        grid.Children.Add(thumbBorder);

        var textPanel = new StackPanel { [Grid.ColumnProperty] = 1, VerticalAlignment = VerticalAlignment.Center };
        // Ellipsis trimming keeps long text inside the star column so the area label and grip stay
        // visible.
        var title = new TextBlock { [!TextBlock.TextProperty] = new global::Avalonia.Data.Binding(nameof(ProjectsViewModel.SlotItem.HeaderText)), FontSize = 13.5, FontWeight = FontWeight.Bold, Foreground = new SolidColorBrush(Color.FromRgb(240, 240, 242)), TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
        var nameText = new TextBlock { [!TextBlock.TextProperty] = new global::Avalonia.Data.Binding(nameof(ProjectsViewModel.SlotItem.PreviewBody)), FontSize = 11.5, Foreground = new SolidColorBrush(Color.FromRgb(180, 180, 188)), TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
        textPanel.Children.Add(title);
        textPanel.Children.Add(nameText);
        grid.Children.Add(textPanel);

        var mark = new TextBlock { [Grid.ColumnProperty] = 2, [!TextBlock.TextProperty] = new global::Avalonia.Data.Binding(nameof(ProjectsViewModel.SlotItem.Area)), FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(169, 169, 178)), VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(mark);

        // The fully transparent but non-null background lets the padded area around the glyph take
        // pointer input.
        var grip = new TextBlock
        {
            [Grid.ColumnProperty] = 3,
            Text = "⠿",
            FontSize = 14,
            Classes = { "muted" },
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Avalonia.Input.Cursor(StandardCursorType.SizeNorthSouth),
            Background = new SolidColorBrush(Color.FromArgb(0, 255, 255, 255)),
            Padding = new Thickness(2, 0, 2, 0),
        };
        // The grip is hidden for items that cannot be dragged.
        grip[!Visual.IsVisibleProperty] = new global::Avalonia.Data.Binding(nameof(ProjectsViewModel.SlotItem.IsDraggable));
        // Tag holds the slot item so the drag handlers can tell from the sender which item is
        // being moved.
        grip[!Control.TagProperty] = new global::Avalonia.Data.Binding();
        grip.AddHandler(InputElement.PointerPressedEvent, OnSlotHandlePressed);
        grip.AddHandler(InputElement.PointerMovedEvent, OnPlaceHandleMoved);
        grip.AddHandler(InputElement.PointerReleasedEvent, OnHandleReleased);
        grid.Children.Add(grip);

        return card;
    }

    /// <summary>
    /// Slot cards are stacked top to bottom.
    /// </summary>
    private static Panel BuildSlotItemsPanel() => new StackPanel { Orientation = Orientation.Vertical };
}
