/*
 * Builds the template for one entry in a stage picker and the panel that lays entries out. Each
 * item's data decides whether it shows as a section caption or as a clickable row with a
 * thumbnail, name, optional subtitle and badge. Clicking a row runs the hosting view's
 * PickStageCommand with the item as its parameter. Entries sit in a three-column uniform grid.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Alrovio.App.Views;

public partial class ProjectsView : UserControl
{
    private Control BuildStagePickEntry()
    {
        var entry = new Panel();
        // The outer panel follows the item's IsVisible, so a hidden item hides both its caption
        // and its row.
        entry.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));

        var caption = new TextBlock { Margin = new Thickness(12, 10, 0, 4) };
        // The caption shows only for header items; the row uses the same IsHeader flag negated, so
        // just one of the two is visible.
        caption.Bind(Visual.IsVisibleProperty, new Binding("IsHeader"));
        caption.Classes.Add("cap");
        caption.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        entry.Children.Add(caption);

        var row = new Button();
        row.Bind(Visual.IsVisibleProperty, new Binding("IsHeader") { Converter = BoolConverters.Not });
        row.Classes.Add("pickrow");
        // The "here" and "on" style classes are toggled by IsCurrent and IsSelected, letting
        // styles mark the current and selected stages.
        row.BindClass("here", new Binding("IsCurrent"), null!);
        row.BindClass("on", new Binding("IsSelected"), null!);
        // An empty binding passes the item itself as the command parameter.
        row.Bind(Button.CommandParameterProperty, new Binding());
        // The command comes from the nearest UserControl's DataContext, because the row's own
        // DataContext is the item, not the view model.
        row.Bind(Button.CommandProperty, new Binding("DataContext.PickStageCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        // Direct and Bubble routing let the handler see double taps raised on the button itself or
        // bubbling up from its content.
        row.AddHandler(InputElement.DoubleTappedEvent, OnStagePickDoubleTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 10
        };
        row.Content = layout;

        var thumbnail = new Image { Stretch = Stretch.UniformToFill };
        thumbnail.Bind(Image.SourceProperty, new Binding("Thumbnail"));
        // The border clips the UniformToFill image to a rounded 56 by 32 frame.
        layout.Children.Add(new Border
        {
            Width = 56,
            Height = 32,
            CornerRadius = new CornerRadius(4),
            Background = new ImmutableSolidColorBrush(0xFF141416),
            ClipToBounds = true,
            Child = thumbnail
        });

        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(texts, 1);

        var title = new TextBlock
        {
            FontSize = 13.5,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        title.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        texts.Children.Add(title);

        var subtitle = new TextBlock
        {
            FontSize = 11.5,
            Foreground = new ImmutableSolidColorBrush(0xFFB4B4BC)
        };
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        // An empty or null subtitle is hidden, so the title stands alone.
        subtitle.Bind(Visual.IsVisibleProperty, new Binding("Subtitle") { Converter = StringConverters.IsNotNullOrEmpty });
        texts.Children.Add(subtitle);
        layout.Children.Add(texts);

        var badge = new TextBlock
        {
            FontSize = 12,
            Foreground = new ImmutableSolidColorBrush(0xFF9CCAFF),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(badge, 2);
        badge.Bind(TextBlock.TextProperty, new Binding("Badge"));
        layout.Children.Add(badge);

        entry.Children.Add(row);
        return entry;
    }

    private static Panel BuildStagePickItemsPanel()
    {
        var grid = new UniformGrid();
        // Template priority gives three columns, yet a local value set later overrides them.
        grid.SetValue(UniformGrid.ColumnsProperty, 3, BindingPriority.Template);
        return grid;
    }
}
