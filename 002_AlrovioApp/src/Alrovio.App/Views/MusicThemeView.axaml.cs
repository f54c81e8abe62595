/*
 * Builds, in code, one row of a music theme list whose controls bind by name to properties of the
 * row's data context. A Panel overlays a group caption and a clickable button line. Each takes its
 * visibility from its own bound flag, so a row can show the caption, the line, both or neither.
 * The button holds a six-column grid of title, artist, length, theme, genre and energy. An accent
 * brush from resources tints the theme, genre and energy text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Alrovio.App.Views;

public partial class MusicThemeView : UserControl
{
    /// <summary>
    /// Searches this control's resources and those of its ancestors for "VAccent". It yields null
    /// when the key is absent or holds something other than an IBrush.
    /// </summary>
    private IBrush? FindAccentBrush() =>
        this.TryFindResource("VAccent", out var value) ? value as IBrush : null;

    private Panel BuildThemeRow()
    {
        // Read once, when the row is built. If the resource entry is replaced later, these text
        // blocks keep the old brush.
        var accent = FindAccentBrush();
        var row = new Panel();

        var caption = new TextBlock { Margin = new Thickness(12, 10, 0, 4) };
        caption.Classes.Add("cap");
        caption.Bind(TextBlock.TextProperty, new Binding("GroupTitle"));
        caption.Bind(Visual.IsVisibleProperty, new Binding("IsGroupStart"));
        row.Children.Add(caption);

        var line = new Button();
        line.Classes.Add("line");
        // Adds the "picked" style class while IsSelected is true and removes it when false, so
        // styles can mark the chosen line.
        line.BindClass("picked", new Binding("IsSelected"), null);
        line.Bind(Button.CommandProperty, new Binding("PickCommand"));
        line.Bind(Visual.IsVisibleProperty, new Binding("IsShown"));
        row.Children.Add(line);

        // Six pixel widths summing to 527, plus five 10-pixel gaps, give a grid 577 pixels wide.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("140,95,36,125,95,36"),
            ColumnSpacing = 10
        };
        line.Content = grid;

        var title = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(ToolTip.TipProperty, new Binding("Title"));
        grid.Children.Add(title);

        var artist = new TextBlock
        {
            FontSize = 12.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(artist, 1);
        artist.Bind(TextBlock.TextProperty, new Binding("Artist"));
        artist.Classes.Add("muted");
        grid.Children.Add(artist);

        var length = new TextBlock
        {
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(length, 2);
        length.Bind(TextBlock.TextProperty, new Binding("Length"));
        grid.Children.Add(length);

        // Shares column 3 with noTheme and binds the same ThemeName. The "!HasTheme" binding below
        // negates the flag, so exactly one of the two shows: accent-coloured when HasTheme is
        // true, muted otherwise.
        var theme = new TextBlock
        {
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = accent
        };
        Grid.SetColumn(theme, 3);
        theme.Bind(TextBlock.TextProperty, new Binding("ThemeName"));
        theme.Bind(Visual.IsVisibleProperty, new Binding("HasTheme"));
        theme.Bind(ToolTip.TipProperty, new Binding("ThemeName"));
        grid.Children.Add(theme);

        var noTheme = new TextBlock
        {
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(noTheme, 3);
        noTheme.Bind(TextBlock.TextProperty, new Binding("ThemeName"));
        noTheme.Classes.Add("muted");
        noTheme.Bind(Visual.IsVisibleProperty, new Binding("!HasTheme"));
        grid.Children.Add(noTheme);

        var genre = new TextBlock
        {
            FontSize = 12.5,
            Foreground = accent,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(genre, 4);
        genre.Bind(TextBlock.TextProperty, new Binding("Genre"));
        genre.Bind(ToolTip.TipProperty, new Binding("Genre"));
        grid.Children.Add(genre);

        var energy = new TextBlock
        {
            FontSize = 13,
            Foreground = accent,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(energy, 5);
        energy.Bind(TextBlock.TextProperty, new Binding("Energy"));
        grid.Children.Add(energy);

        return row;
    }
}
