/*
 * Builds the stage picture controls of the arena editor in code. Each static factory returns a
 * fresh control tree whose bindings resolve by property name against the data context. Build_13
 * makes a clickable tile that shows a preview image or placeholder text, then a name and a note.
 * Build_16 makes a captioned group of choices that uses Build_17 for its panel and Build_18 for
 * each item.
 */
using System;
using Alrovio.App.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Alrovio.App.Views;

public partial class ArenaEditorView : UserControl
{
    public ArenaEditorView()
    {
        // Loads the view's markup, so it must run before the view's named parts or resources are
        // used.
        InitializeComponent();
    }

    private partial class XamlClosure_4
    {
        public static object Build_12(IServiceProvider services)
        {
            // Tiles fill row by row, so seven tiles take three rows of 3, 3 and 1.
            return new UniformGrid { Columns = 3 };
        }

        public static object Build_13(IServiceProvider services)
        {
            var tile = new Button();
            tile.Classes.Add("stagetile");
            // This path resolves against the tile's own data item, so each item must expose an
            // Owner that has a SelectCommand.
            tile.Bind(Button.CommandProperty, new Binding("Owner.SelectCommand"));
            // A path-less binding passes the whole data context, so the command receives the
            // clicked item as its parameter.
            tile.Bind(Button.CommandParameterProperty, new Binding());

            var preview = new Image
            {
                Stretch = Stretch.Uniform,
                Margin = new Thickness(12, 9, 12, 9)
            };
            preview.Bind(Image.SourceProperty, new Binding("Preview"));
            // The image and the placeholder sit in the same Panel cell and overlap, so HasPreview
            // and HasNoPreview should stay opposite for exactly one of them to show.
            preview.Bind(Visual.IsVisibleProperty, new Binding("HasPreview"));

            var placeholder = new TextBlock
            {
                FontSize = 12.5,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            placeholder.Classes.Add("muted");
            placeholder.Bind(TextBlock.TextProperty, new Binding("PlaceholderText"));
            placeholder.Bind(Visual.IsVisibleProperty, new Binding("HasNoPreview"));

            var previewPanel = new Panel();
            previewPanel.Children.Add(preview);
            previewPanel.Children.Add(placeholder);

            var box = new Border { Child = previewPanel };
            box.Classes.Add("stagebox");

            var name = new TextBlock
            {
                FontSize = 12.5,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 3, 0, 0)
            };
            name.Bind(TextBlock.TextProperty, new Binding("Name"));

            var note = new TextBlock
            {
                FontSize = 11.5,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            note.Classes.Add("muted");
            note.Bind(TextBlock.TextProperty, new Binding("Note"));
            note.Bind(Visual.IsVisibleProperty, new Binding("HasNote"));

            var content = new StackPanel { Spacing = 3 };
            content.Children.Add(box);
            content.Children.Add(name);
            content.Children.Add(note);

            tile.Content = content;
            return tile;
        }

        public static object Build_14(IServiceProvider services)
        {
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4
            };
        }

        public static object Build_15(IServiceProvider services)
        {
            // Fixed 17 by 17 square with rounded corners and a solid fill.
            return new Border
            {
                Width = 17,
                Height = 17,
                CornerRadius = new CornerRadius(3),
                Background = new ImmutableSolidColorBrush(0xFF3A3A3Fu)
            };
        }

        public static object Build_16(IServiceProvider services)
        {
            var group = new StackPanel
            {
                Spacing = 6,
                Margin = new Thickness(0, 0, 0, 6)
            };
            // Hides the caption together with the list when there are no choices.
            group.Bind(Visual.IsVisibleProperty, new Binding("HasChoices"));

            var caption = new TextBlock();
            caption.Classes.Add("cap");
            caption.Bind(TextBlock.TextProperty, new Binding("Caption"));
            group.Children.Add(caption);

            var choices = new ItemsControl();
            choices.Bind(ItemsControl.ItemsSourceProperty, new Binding("Choices"));
            // The template calls Build_17 each time it is applied, so every list gets its own
            // panel.
            choices.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)Build_17(services));
            // Each StagePictureChoice item gets a new control from Build_18; the item and the
            // parent arguments are ignored.
            choices.ItemTemplate = new FuncDataTemplate<StagePictureChoice>((_, _) => (Control)Build_18(services));
            group.Children.Add(choices);

            return group;
        }

        public static object Build_17(IServiceProvider services)
        {
            // Wraps choices onto the next line when the row runs out of width.
            return new WrapPanel();
        }
    }
}
