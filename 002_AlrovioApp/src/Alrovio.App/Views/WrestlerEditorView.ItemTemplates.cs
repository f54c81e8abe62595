/*
 * Builds the controls for the editor's item templates in code: a horizontal row for input chips,
 * the chip itself, a horizontal row for segments and the segment button. Each builder returns a
 * new control whose bindings resolve against the data item it is shown for, so the item must
 * expose the bound names such as Icon, Badge, IsActive, Label and SelectCommand.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Path = Avalonia.Controls.Shapes.Path;

namespace Alrovio.App.Views;

public partial class WrestlerEditorView : UserControl
{
    private partial class ItemTemplates
    {
        // Horizontal row that holds the small input chips.
        public static object BuildChipRow(IServiceProvider services)
        {
            var panel = new StackPanel();
            // Template priority means a local value set on the panel later takes precedence over
            // these defaults.
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            panel.SetValue(StackPanel.SpacingProperty, 4d, BindingPriority.Template);
            return panel;
        }

        // A small chip showing either an icon or a short bold label.
        public static object BuildInputChip(IServiceProvider services)
        {
            var chip = new Border();
            chip.Classes.Add("inputchip");
            chip.Classes.Add("small");

            // A plain Panel overlays its children in the same space, so the icon and label sit on
            // top of each other and the HasIcon and HasBadge bindings decide which is shown.
            var content = new Panel();
            chip.Child = content;

            var icon = new Path();
            content.Children.Add(icon);
            icon.Bind(Path.DataProperty, new Binding("Icon"));
            icon.Bind(Avalonia.Controls.Shapes.Shape.StrokeProperty, new Binding("IconBrush"));
            icon.StrokeThickness = 1.8;
            icon.StrokeLineCap = PenLineCap.Round;
            icon.StrokeJoin = PenLineJoin.Round;
            icon.Width = 14d;
            icon.Height = 14d;
            // With Stretch.None the geometry is drawn at its own coordinates, so the 14 by 14 size
            // sets the layout box but does not scale the icon to fit it.
            icon.Stretch = Stretch.None;
            icon.Bind(Visual.IsVisibleProperty, new Binding("HasIcon"));

            var label = new TextBlock();
            content.Children.Add(label);
            label.Bind(TextBlock.TextProperty, new Binding("Badge"));
            label.Bind(Visual.IsVisibleProperty, new Binding("HasBadge"));
            label.FontWeight = FontWeight.Bold;
            label.FontSize = 11d;
            label.Foreground = new ImmutableSolidColorBrush(0xFFC9CBD1u);
            label.VerticalAlignment = VerticalAlignment.Center;
            label.HorizontalAlignment = HorizontalAlignment.Center;

            return chip;
        }

        // Horizontal row that holds a segmented control.
        public static object BuildSegmentRow(IServiceProvider services)
        {
            var panel = new StackPanel();
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            panel.SetValue(StackPanel.SpacingProperty, 6d, BindingPriority.Template);
            // The margin is 8 on the left only, which sets the segment row apart from whatever
            // comes before it.
            panel.SetValue(Layoutable.MarginProperty, new Thickness(8d, 0d, 0d, 0d), BindingPriority.Template);
            return panel;
        }

        // One segment button; the "on" class marks the active choice.
        public static object BuildSegmentButton(IServiceProvider services)
        {
            var button = new Button();
            button.Classes.Add("segment");
            // BindClass adds "on" while IsActive is true and removes it when it turns false, so
            // styles keyed on that class track the active choice.
            button.BindClass("on", new Binding("IsActive"), null);
            button.Bind(ContentControl.ContentProperty, new Binding("Label"));
            // Clicking the button runs the item's own SelectCommand, so each segment selects
            // itself.
            button.Bind(Button.CommandProperty, new Binding("SelectCommand"));
            return button;
        }
    }
}
