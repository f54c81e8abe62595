/*
 * Builds, in code, the visual trees for two item templates of the projects view. Build_27 makes
 * one bordered card per project item: a clipped thumbnail, three stacked text lines and two icon
 * buttons laid out across a four-column grid. Build_28 makes a wrapping text line that shows its
 * bound item directly. Text, image and visibility bindings resolve against each item's own
 * DataContext. The two button commands instead come from the DataContext of the nearest ancestor
 * UserControl, and each receives the item itself as its parameter.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Path = Avalonia.Controls.Shapes.Path;

namespace Alrovio.App.Views;
public partial class ProjectsView : UserControl
{
    private partial class XamlClosure_23
    {
        /// <summary>
        /// Expects the item to expose Thumbnail, Label, Title, Detail and CanRemove. It also
        /// expects the enclosing UserControl's DataContext to expose ChangeCommand and
        /// RemoveCommand.
        /// </summary>
        public static object Build_27(IServiceProvider serviceProvider)
        {
            var card = new Border
            {
                Margin = new Thickness(0, 0, 8, 0),
                CornerRadius = new CornerRadius(6),
                Background = new ImmutableSolidColorBrush(0xFF1D1D20)
            };
            // GetResourceObservable keeps the brush tied to the "VLine" resource, so it resolves
            // once the card joins a tree that defines it and follows later changes to it.
            card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("VLine"));
            card.BorderThickness = new Thickness(1);

            // Column 0 holds the thumbnail frame, the star column 1 takes the leftover width for
            // the text, and columns 2 and 3 hold the 30-wide buttons.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
                ColumnSpacing = 0
            };
            card.Child = grid;

            var thumbnail = new Image();
            thumbnail.Bind(Image.SourceProperty, new Binding("Thumbnail"));
            // UniformToFill covers the frame and crops any overflow. The ClipToBounds frame below
            // hides that overflow inside its rounded corners.
            thumbnail.Stretch = Stretch.UniformToFill;
            // No column is set, so the frame lands in column 0.
            grid.Children.Add(new Border
            {
                Width = Gap,
                Height = 36,
                CornerRadius = new CornerRadius(4),
                Background = new ImmutableSolidColorBrush(0xFF141416),
                ClipToBounds = true,
                Margin = new Thickness(8, 6, 8, 6),
                Child = thumbnail
            });

            var details = new StackPanel();
            Grid.SetColumn(details, 1);
            details.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(details);

            var label = new TextBlock();
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            label.FontSize = 10;
            label.LetterSpacing = 0.8;
            label.Foreground = new ImmutableSolidColorBrush(0xFFA9A9B2);
            details.Children.Add(label);

            var title = new TextBlock();
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.FontSize = 13;
            title.FontWeight = FontWeight.Bold;
            // Ellipsis trimming only takes effect because the star column limits the text's width
            // instead of letting it grow.
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            details.Children.Add(title);

            var detail = new TextBlock();
            detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
            detail.FontSize = 11;
            detail.Foreground = new ImmutableSolidColorBrush(0xFFB4B4BC);
            detail.TextTrimming = TextTrimming.CharacterEllipsis;
            details.Children.Add(detail);

            var changeButton = new Button();
            Grid.SetColumn(changeButton, 2);
            changeButton.Width = 30;
            changeButton.VerticalAlignment = VerticalAlignment.Stretch;
            changeButton.Background = new ImmutableSolidColorBrush(Colors.Transparent);
            changeButton.Bind(Button.BorderBrushProperty, changeButton.GetResourceObservable("VLine"));
            changeButton.BorderThickness = new Thickness(1, 0, 0, 0);
            changeButton.CornerRadius = new CornerRadius(0);
            changeButton.Padding = new Thickness(0);
            // An empty Binding passes the card's DataContext, which is the item itself. This tells
            // the shared command which item was clicked.
            changeButton.Bind(Button.CommandParameterProperty, new Binding());
            ToolTip.SetTip(changeButton, "Change");
            // The card's own DataContext is the item, so the path first climbs to the nearest
            // UserControl and then reads the command from that control's DataContext.
            changeButton.Bind(Button.CommandProperty, new Binding("DataContext.ChangeCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            // The icon is drawn as stroked path geometry rather than text or an image, centred
            // inside the full-height button.
            changeButton.Content = new Path
            {
                Data = Geometry.Parse("M1,3 L9,3 M6.5,0.5 L9,3 L6.5,5.5 M9,8 L1,8 M3.5,5.5 L1,8 L3.5,10.5"),
                Stroke = new ImmutableSolidColorBrush(0xFFC4C4CC),
                StrokeThickness = 1.4,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(changeButton);

            var removeButton = new Button();
            Grid.SetColumn(removeButton, 3);
            removeButton.Width = 30;
            removeButton.VerticalAlignment = VerticalAlignment.Stretch;
            removeButton.Background = new ImmutableSolidColorBrush(Colors.Transparent);
            removeButton.Bind(Button.BorderBrushProperty, removeButton.GetResourceObservable("VLine"));
            removeButton.BorderThickness = new Thickness(1, 0, 0, 0);
            // Only the right corners are rounded, to 6, matching the card's CornerRadius of 6,
            // because this button sits in the last column.
            removeButton.CornerRadius = new CornerRadius(0, 6, 6, 0);
            removeButton.Padding = new Thickness(0);
            // When CanRemove is false the button is hidden, and its Auto column shrinks to zero
            // width.
            removeButton.Bind(Visual.IsVisibleProperty, new Binding("CanRemove"));
            removeButton.Bind(Button.CommandParameterProperty, new Binding());
            ToolTip.SetTip(removeButton, "Remove");
            removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            removeButton.Content = new Path
            {
                Data = Geometry.Parse("M1.5,1.5 L8.5,8.5 M8.5,1.5 L1.5,8.5"),
                Stroke = new ImmutableSolidColorBrush(0xFFC4C4CC),
                StrokeThickness = 1.6,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(removeButton);

            return card;
        }

        /// <summary>
        /// Makes a wrapping message line whose text is the bound item itself.
        /// </summary>
        public static object Build_28(IServiceProvider serviceProvider)
        {
            var message = new TextBlock();
            // An empty Binding shows the DataContext value directly, so the item is rendered as
            // its text form.
            message.Bind(TextBlock.TextProperty, new Binding());
            message.FontSize = 13.5;
            message.Foreground = new ImmutableSolidColorBrush(0xFFF6D08A);
            message.TextWrapping = TextWrapping.Wrap;
            message.Margin = new Thickness(0, 2, 0, 2);
            return message;
        }
    }
}
