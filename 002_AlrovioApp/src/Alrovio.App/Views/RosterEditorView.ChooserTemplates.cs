/*
 * Builds, in code rather than markup, the controls for two kinds of bound items: a notice line
 * with a coloured dot beside its message, and a chooser section holding a caption, an optional
 * note header and a wrapping list of rows. Every value comes from bindings against the control's
 * DataContext, so these builders only lay out controls and name the properties they read.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Alrovio.App.Localization;
using Alrovio.App.Services;
using Alrovio.App.ViewModels;
using Alrovio.App.ViewModels.Models;

namespace Alrovio.App.Views;

public partial class RosterEditorView : UserControl
{
    private partial class ChooserTemplates
    {
        public static Control BuildNoticeLine()
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("16,*"),
                Margin = new Thickness(0, 2, 0, 2),
            };

            // Top alignment plus a 6-unit top margin keeps the dot beside the first line of text
            // when a long message wraps.
            var dot = new Ellipse
            {
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 6, 0, 0),
            };
            dot.Classes.Add("dot");
            // Adds the "warn" class only while Level equals "warn"; the next line does the same
            // for "bad", so one dot can switch style without being rebuilt.
            dot.BindClass("warn", new Binding("Level") { Converter = ObjectConverters.Equal, ConverterParameter = "warn" }, null);
            dot.BindClass("bad", new Binding("Level") { Converter = ObjectConverters.Equal, ConverterParameter = "bad" }, null);
            grid.Children.Add(dot);

            var text = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
            };
            // Column 1 is the star column, so the message takes all width left after the fixed
            // 16-unit dot column.
            Grid.SetColumn(text, 1);
            text.Bind(TextBlock.TextProperty, new Binding("Message"));
            grid.Children.Add(text);

            return grid;
        }

        public static Control BuildChooserSection()
        {
            var panel = new StackPanel
            {
                Spacing = 6,
                Margin = new Thickness(0, 0, 0, 6),
            };
            panel.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));

            var caption = new TextBlock();
            caption.Classes.Add("cap");
            caption.Bind(TextBlock.TextProperty, new Binding("Caption"));
            panel.Children.Add(caption);

            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("16,Auto,Auto"),
                ColumnSpacing = 0,
                Margin = new Thickness(0, 0, 0, 8),
            };
            // The whole header row, including the note and the button, is hidden whenever HasNote
            // is false, even if HasLinkedGames is true.
            header.Bind(Visual.IsVisibleProperty, new Binding("HasNote"));

            var dot = new Ellipse
            {
                VerticalAlignment = VerticalAlignment.Center,
            };
            dot.Classes.Add("dot");
            dot.Classes.Add("warn");
            // Column 0 is a fixed 16 units wide, so the note keeps the same indent whether or not
            // the dot is shown.
            dot.Bind(Visual.IsVisibleProperty, new Binding("HasLinkedGames"));
            header.Children.Add(dot);

            var note = new TextBlock
            {
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
            };
            Grid.SetColumn(note, 1);
            note.Bind(TextBlock.TextProperty, new Binding("Note"));
            header.Children.Add(note);

            var linkedGames = new Button
            {
                Content = "Linked games",
                Margin = new Thickness(12, 0, 0, 0),
            };
            Grid.SetColumn(linkedGames, 2);
            linkedGames.Classes.Add("outline");
            linkedGames.Classes.Add("small");
            // The path goes through the item's Owner, so the command is looked up on that object
            // rather than on the section itself.
            linkedGames.Bind(Button.CommandProperty, new Binding("Owner.ShowLinkedGamesCommand"));
            linkedGames.Bind(Visual.IsVisibleProperty, new Binding("HasLinkedGames"));
            header.Children.Add(linkedGames);

            panel.Children.Add(header);

            // Each item's template ignores its arguments and builds a fresh row, which then binds
            // to the ChooserRow it is given as DataContext.
            var rows = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel>(BuildChooserItemsPanel),
                ItemTemplate = new FuncDataTemplate<ChooserRow>((_, _) => BuildChooserRow()),
            };
            rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
            panel.Children.Add(rows);

            return panel;
        }

        public static Panel BuildChooserItemsPanel()
        {
            // A WrapPanel lays the rows out side by side and starts a new line when the width runs
            // out.
            return new WrapPanel();
        }
    }
}
