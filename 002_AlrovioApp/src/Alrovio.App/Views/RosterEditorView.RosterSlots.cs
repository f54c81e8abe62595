/*
 * Builds the roster area of the editor view in code. Click handlers pass the selected character's
 * name to view-model commands, and a factory makes one slot button whose parts bind by relative
 * path to whatever data context the slot inherits. Each slot stacks a framed preview above a name
 * and a status line. Inside the frame, the thumbnail, plus sign, hint, badge and warning dot
 * overlap in one panel, and each is shown or hidden by its own boolean binding.
 */
using Alrovio.App.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Alrovio.App.Views;

public partial class RosterEditorView : UserControl
{
    /// <summary>
    /// Acts only when the view's data context is a RoomEditorViewModel with a selected character
    /// and the command accepts that character's name; otherwise the click does nothing.
    /// </summary>
    private void OnPickBgClick(object? s, RoutedEventArgs e)
    {
        if (DataContext is RoomEditorViewModel vm && vm.SelectedCharacter is { } ch &&
            vm.PickBgForCommand.CanExecute(ch.Name))
            vm.PickBgForCommand.Execute(ch.Name);
    }

    /// <summary>
    /// Uses the same guard as the background pick, but sends the selected character's name to the
    /// removal command instead.
    /// </summary>
    private void OnRemoveBgClick(object? s, RoutedEventArgs e)
    {
        if (DataContext is RoomEditorViewModel vm && vm.SelectedCharacter is { } ch &&
            vm.RemoveBgForCommand.CanExecute(ch.Name))
            vm.RemoveBgForCommand.Execute(ch.Name);
    }

    /// <summary>
    /// A WrapPanel lays slots left to right and starts a new row when the available width runs out.
    /// </summary>
    private static Panel BuildSlotsPanel() => new WrapPanel();

    private Control BuildRosterSlot()
    {
        var button = new Button();
        // The path resolves against the slot's own data context, not the view's, so each slot runs
        // its own selection command.
        button.Bind(Button.CommandProperty, new Binding("SelectCommand"));
        // Alpha zero makes the button transparent, so only the framed slot and the text below it
        // show.
        button.Background = new ImmutableSolidColorBrush(Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF));
        button.BorderThickness = new Thickness(0);
        button.Padding = new Thickness(0);
        // With width 112 and a right margin of 10, each slot takes 122 units of row width in the
        // wrap panel.
        button.Margin = new Thickness(0, 0, 10, 0);
        button.Width = 112;
        button.Cursor = new Cursor(StandardCursorType.Hand);
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;

        var stack = new StackPanel { Spacing = 3 };
        button.Content = stack;

        var slot = new Border();
        stack.Children.Add(slot);
        slot.Classes.Add("slot");
        // Adds the warn class while HasWarning is true and removes it when false, so styles can
        // recolor the frame.
        slot.BindClass("warn", new Binding("HasWarning"), null);
        slot.Height = 96;
        slot.Background = new ImmutableSolidColorBrush(Color.FromArgb(0xFF, 0x14, 0x14, 0x16));
        slot.BorderThickness = new Thickness(1);
        slot.CornerRadius = new CornerRadius(6);
        // Clipping keeps the thumbnail and overlays inside the rounded 6-unit corners.
        slot.ClipToBounds = true;

        // A plain Panel overlays its children in the order they are added, so the badge and then
        // the warning dot draw over the thumbnail.
        var content = new Panel();
        slot.Child = content;

        var thumbnail = new Image();
        content.Children.Add(thumbnail);
        thumbnail.Bind(Image.SourceProperty, new Binding("Thumbnail"));
        thumbnail.Stretch = Stretch.Uniform;
        thumbnail.Margin = new Thickness(5);
        thumbnail.Bind(IsVisibleProperty, new Binding("HasThumbnail"));

        var plus = new TextBlock();
        content.Children.Add(plus);
        plus.Text = "+";
        plus.FontSize = 20;
        plus.Classes.Add("muted");
        plus.HorizontalAlignment = HorizontalAlignment.Center;
        plus.VerticalAlignment = VerticalAlignment.Center;
        plus.Bind(IsVisibleProperty, new Binding("IsEmpty"));

        var hint = new TextBlock();
        content.Children.Add(hint);
        hint.Bind(TextBlock.TextProperty, new Binding("HintText"));
        hint.FontSize = 11;
        hint.Classes.Add("muted");
        hint.TextWrapping = TextWrapping.Wrap;
        hint.TextAlignment = TextAlignment.Center;
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        hint.VerticalAlignment = VerticalAlignment.Center;
        hint.Margin = new Thickness(4, 0, 4, 0);
        hint.Bind(IsVisibleProperty, new Binding("ShowHint"));

        var badge = new TextBlock();
        content.Children.Add(badge);
        badge.Bind(TextBlock.TextProperty, new Binding("BadgeText"));
        badge.FontSize = 12;
        badge.FontWeight = FontWeight.SemiBold;
        badge.Foreground = new ImmutableSolidColorBrush(Colors.White);
        badge.TextWrapping = TextWrapping.Wrap;
        badge.TextAlignment = TextAlignment.Center;
        badge.HorizontalAlignment = HorizontalAlignment.Center;
        badge.VerticalAlignment = VerticalAlignment.Center;
        badge.Margin = new Thickness(4, 0, 4, 0);
        badge.Bind(IsVisibleProperty, new Binding("ShowBadge"));

        var warnDot = new Ellipse();
        content.Children.Add(warnDot);
        warnDot.Width = 7;
        warnDot.Height = 7;
        // If no VWarn resource is found, Fill stays unset; if the resource is not a brush, the
        // cast yields null.
        if (this.TryFindResource("VWarn", out var warnBrush))
            warnDot.Fill = warnBrush as IBrush;
        warnDot.HorizontalAlignment = HorizontalAlignment.Right;
        warnDot.VerticalAlignment = VerticalAlignment.Top;
        warnDot.Margin = new Thickness(0, 5, 5, 0);
        warnDot.Bind(IsVisibleProperty, new Binding("HasWarning"));

        // The name and status sit below the frame in the stack, so they stay visible whatever the
        // overlay shows.
        var name = new TextBlock();
        stack.Children.Add(name);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.FontSize = 12.5;
        name.FontWeight = FontWeight.SemiBold;
        name.HorizontalAlignment = HorizontalAlignment.Center;

        var status = new TextBlock();
        stack.Children.Add(status);
        status.Bind(TextBlock.TextProperty, new Binding("Status"));
        status.FontSize = 11.5;
        status.Classes.Add("muted");
        status.BindClass("warn", new Binding("HasWarning"), null);
        status.HorizontalAlignment = HorizontalAlignment.Center;

        // The button is the root that holds every part built above, so it is the control callers
        // place in the slots panel.
        return button;
    }
}
