/*
 * Builds in code the control tree for one project entry: a rounded, bordered three-column grid
 * holding a clipped thumbnail, a stack of kind, name and detail text, and a close-glyph button.
 * Every shown value comes from a binding on the row's data context, so one tree serves whichever
 * item it is given. The button takes its RemoveCommand from the nearest UserControl ancestor's
 * data context and passes the row's item as the parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace Alrovio.App.Views;

/// <summary>The projects list, with a remove button per row.</summary>
public partial class ProjectsView : UserControl
{
    /// <summary>Builds one row of the list: thumbnail, kind, name, detail and the remove button.</summary>
    private Control BuildProjectRow()
    {
        // The "as" cast yields null if the resource is missing or is not a brush, and then the
        // button and row borders draw nothing.
        var line = this.FindResource("VLine") as IBrush;

        // UniformToFill covers the whole frame and crops any overflow, which the frame's
        // ClipToBounds trims along with the rounded corners.
        var thumbnail = new Image { Stretch = Stretch.UniformToFill };
        thumbnail.Bind(Image.SourceProperty, new Binding("Thumbnail"));

        var thumbnailFrame = new Border
        {
            Width = Gap,
            Height = 36,
            CornerRadius = new CornerRadius(4),
            Background = new SolidColorBrush(Color.Parse("#141416")),
            ClipToBounds = true,
            Margin = new Thickness(8, 6, 0, 6),
            Child = thumbnail,
        };

        var kind = new TextBlock
        {
            FontSize = 10,
            LetterSpacing = 0.8,
            Foreground = new SolidColorBrush(Color.Parse("#a9a9b2")),
        };
        kind.Bind(TextBlock.TextProperty, new Binding("Kind"));

        var name = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.Bold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));

        var detail = new TextBlock
        {
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.Parse("#b4b4bc")),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // Column 1 is the star column, so the text gets the leftover width, and long names are cut
        // with an ellipsis.
        Grid.SetColumn(text, 1);
        text.Children.Add(kind);
        text.Children.Add(name);
        text.Children.Add(detail);

        var remove = new Button
        {
            Width = 30,
            VerticalAlignment = VerticalAlignment.Stretch,
            Background = Brushes.Transparent,
            BorderBrush = line,
            BorderThickness = new Thickness(1, 0, 0, 0),
            CornerRadius = new CornerRadius(0, 6, 6, 0),
            Padding = new Thickness(0),
            Content = new Path
            {
                Data = Geometry.Parse("M1.5,1.5 L8.5,8.5 M8.5,1.5 L1.5,8.5"),
                Stroke = new SolidColorBrush(Color.Parse("#c4c4cc")),
                StrokeThickness = 1.6,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        Grid.SetColumn(remove, 2);
        // When CanRemove is false the button leaves layout, so its Auto column shrinks to nothing.
        remove.Bind(IsVisibleProperty, new Binding("CanRemove"));
        // An empty-path binding passes the whole row item as the parameter, which tells the
        // command which entry to remove.
        remove.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(remove, "Remove");
        // The row's own data context is the item, so the command is found on the nearest
        // UserControl ancestor's data context instead.
        remove.Bind(Button.CommandProperty, new Binding("DataContext.RemoveCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        });

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 8,
        };
        // The thumbnail frame has no column set, so it lands in column 0, the first Auto column.
        grid.Children.Add(thumbnailFrame);
        grid.Children.Add(text);
        grid.Children.Add(remove);

        // The outer radius of 6 matches the remove button's right-hand corners of 6, so the button
        // sits flush in the row's rounded edge.
        return new Border
        {
            Margin = new Thickness(0, 0, 8, 0),
            CornerRadius = new CornerRadius(6),
            Background = new SolidColorBrush(Color.Parse("#1d1d20")),
            BorderBrush = line,
            BorderThickness = new Thickness(1),
            Child = grid,
        };
    }
}
