/*
 * Builds, in code, the controls for one entry of the view's pick list, with every value bound to
 * the entry object that becomes each control's DataContext. BuildPickRow stacks a header caption,
 * a folder row and a project row in one Panel, and the entry's IsHeader, IsFolder and IsProject
 * flags decide which of them are visible. Both row buttons go through CreatePickButton and
 * BindPick, so clicking either sends the entry to the view model's PickCommand. A double tap on
 * either row runs the view model's OpenCommand instead.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Alrovio.App.ViewModels;

namespace Alrovio.App.Views;

public partial class ProjectsView : UserControl
{
    /// <summary>
    /// Immutable brushes are static, so every row built here shares the same instances.
    /// </summary>
    private static readonly IBrush MutedBrush = new ImmutableSolidColorBrush(0xFFB4B4BCu);
    private static readonly IBrush ThumbnailBackground = new ImmutableSolidColorBrush(0xFF141416u);
    private static readonly IBrush AccentBrush = new ImmutableSolidColorBrush(0xFF9CCAFFu);

    private void OnPickDoubleTapped(object? sender, TappedEventArgs e)
    {
        // The handler reads the view's own DataContext, not the row's, and passes null, so
        // OpenCommand acts on whatever the view model currently holds rather than on the tapped
        // row.
        if (DataContext is ProjectsViewModel vm && vm.OpenCommand.CanExecute(null))
            vm.OpenCommand.Execute(null);
    }

    private Control BuildPickRow()
    {
        var root = new Panel();
        // Binding on the outer Panel hides the caption and both buttons together when the entry's
        // IsShown is false.
        root.Bind(Visual.IsVisibleProperty, new Binding("IsShown"));

        var caption = new TextBlock { Margin = new Thickness(12, 10, 0, 4) };
        caption.Bind(Visual.IsVisibleProperty, new Binding("IsHeader"));
        caption.Classes.Add("cap");
        caption.Bind(TextBlock.TextProperty, new Binding("Name"));
        root.Children.Add(caption);

        root.Children.Add(BuildFolderRow());
        root.Children.Add(BuildProjectRow());
        return root;
    }

    /// <summary>
    /// The style class "pickrow" is added to every row button, and its visibility is bound to the
    /// named entry property.
    /// </summary>
    private Button CreatePickButton(string visibleWhen)
    {
        var button = new Button();
        button.Bind(Visual.IsVisibleProperty, new Binding(visibleWhen));
        button.Classes.Add("pickrow");
        return button;
    }

    private void BindPick(Button button)
    {
        // Toggles the "on" style class whenever the entry's IsSelected changes.
        button.BindClass("on", new Binding("IsSelected"), null);
        // An empty Binding yields the DataContext itself, so the whole entry becomes PickCommand's
        // argument.
        button.Bind(Button.CommandParameterProperty, new Binding());
        // The button's DataContext is the entry, so the binding climbs to the nearest UserControl
        // ancestor to reach the view model that owns PickCommand.
        button.Bind(Button.CommandProperty, new Binding("DataContext.PickCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        button.DoubleTapped += OnPickDoubleTapped;
    }

    private Button BuildFolderRow()
    {
        var button = CreatePickButton("IsFolder");
        BindPick(button);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("14,*,Auto"),
            ColumnSpacing = 6
        };
        button.Content = grid;

        // Both glyphs share one cell; one is bound to IsExpanded and the other to its negation, so
        // only one of them shows at a time.
        var chevron = new Panel { VerticalAlignment = VerticalAlignment.Center };
        var collapsed = new TextBlock { Text = "›" };
        collapsed.Classes.Add("muted");
        collapsed.Bind(Visual.IsVisibleProperty, new Binding("!IsExpanded"));
        chevron.Children.Add(collapsed);
        var expanded = new TextBlock { Text = "⌄" };
        expanded.Classes.Add("muted");
        expanded.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
        chevron.Children.Add(expanded);
        grid.Children.Add(chevron);

        var name = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(name);

        var detail = new TextBlock
        {
            FontSize = 12,
            Foreground = MutedBrush,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(detail, 2);
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        grid.Children.Add(detail);

        return button;
    }

    private Button BuildProjectRow()
    {
        var button = CreatePickButton("IsProject");
        // The "here" class follows IsCurrent, separately from the "on" class that tracks
        // selection.
        button.BindClass("here", new Binding("IsCurrent"), null);
        BindPick(button);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 10
        };
        // The margin moves only the content grid, so the button still spans the full row width.
        grid.Bind(Layoutable.MarginProperty, new Binding("IndentMargin"));
        button.Content = grid;

        // ClipToBounds cuts the image to the 24 by 32 frame and its rounded corners.
        var thumbnailFrame = new Border
        {
            Width = 24,
            Height = 32,
            CornerRadius = new CornerRadius(4),
            Background = ThumbnailBackground,
            ClipToBounds = true
        };
        // UniformToFill scales the image to cover the frame and crops whatever overflows.
        var thumbnail = new Image { Stretch = Stretch.UniformToFill };
        thumbnail.Bind(Image.SourceProperty, new Binding("Thumbnail"));
        thumbnailFrame.Child = thumbnail;
        grid.Children.Add(thumbnailFrame);

        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(texts, 1);
        var name = new TextBlock { FontSize = 13.5, FontWeight = FontWeight.SemiBold };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        texts.Children.Add(name);
        var detail = new TextBlock { FontSize = 11.5, Foreground = MutedBrush };
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        texts.Children.Add(detail);
        grid.Children.Add(texts);

        var badge = new TextBlock
        {
            FontSize = 12,
            Foreground = AccentBrush,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(badge, 2);
        badge.Bind(TextBlock.TextProperty, new Binding("Badge"));
        grid.Children.Add(badge);

        return button;
    }
}
