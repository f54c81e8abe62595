/*
 * Builds item templates in code rather than XAML, and each template's bindings resolve against the
 * item it displays. A caption template shows the Caption text in one of two styles. An option row
 * pairs a trimmed title with a combo box and an optional note. A three-column uniform grid can
 * host those rows.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Metadata;
using Alrovio.App.ViewModels;
using Alrovio.App.Services;

namespace Alrovio.App.Views;

public partial class ProjectsView : UserControl
{
    private static class ItemTemplates
    {
        public static Control BuildCaption()
        {
            var panel = new Panel();

            var title = new TextBlock();
            title.Bind(TextBlock.TextProperty, new Binding("Caption"));
            // Panel gives both text blocks the same area; IsPrimary and IsSecondary decide which
            // of the two styles appears.
            title.Bind(Visual.IsVisibleProperty, new Binding("IsPrimary"));
            panel.Children.Add(title);

            var subtitle = new TextBlock
            {
                FontSize = 11.5,
                FontWeight = FontWeight.SemiBold,
                Foreground = new ImmutableSolidColorBrush(0xFF8A8A94),
                Margin = new Thickness(0, 4, 0, 0)
            };
            subtitle.Bind(TextBlock.TextProperty, new Binding("Caption"));
            subtitle.Bind(Visual.IsVisibleProperty, new Binding("IsSecondary"));
            panel.Children.Add(subtitle);

            return panel;
        }

        public static Control BuildOptionRow()
        {
            // The title takes leftover width, the combo box a fixed 200 and the note its own
            // width, so a 600-wide row with an 80-wide note leaves 600−200−80−24 spacing = 296 for
            // the title.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,200,Auto"),
                ColumnSpacing = 12,
                Margin = new Thickness(0, 0, 0, 6)
            };

            var title = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            grid.Children.Add(title);

            var options = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            Grid.SetColumn(options, 1);
            options.Bind(ItemsControl.ItemsSourceProperty, new Binding("Options"));
            // SelectedItem binds two-way by default, so a pick writes back to SelectedOption.
            options.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedOption"));
            // When CanChange is false the choice stays shown but cannot be edited.
            options.Bind(InputElement.IsEnabledProperty, new Binding("CanChange"));
            grid.Children.Add(options);

            var note = new TextBlock
            {
                FontSize = 12.5,
                Foreground = new ImmutableSolidColorBrush(0xFFF6D08A),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(note, 2);
            note.Bind(TextBlock.TextProperty, new Binding("Note"));
            // With HasNote false the Auto column has nothing to size to.
            note.Bind(Visual.IsVisibleProperty, new Binding("HasNote"));
            grid.Children.Add(note);

            return grid;
        }

        public static Panel BuildOptionsPanel()
        {
            // Items fill three equal columns left to right, so seven items take three rows.
            return new UniformGrid { Columns = 3 };
        }
    }
}
