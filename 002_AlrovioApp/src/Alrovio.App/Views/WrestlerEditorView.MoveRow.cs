/*
 * Builds in code the visual for one move entry: an optional group header above a bordered row laid
 * out as a five-column grid. Each changing value is bound by property name, so the tree follows
 * whatever object becomes its data context. The IsPlaying and IsLeftOut bindings switch the "on",
 * "leftout" and "playing" style classes, and styles that target those classes decide how they
 * look. Fonts and the icon brush come from resource lookups made once, while the row is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Alrovio.App.Views;

public partial class WrestlerEditorView : UserControl
{
    public WrestlerEditorView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Returns the outer panel rather than the border, so the header stays above the row and
    /// ShowGroupHeader can hide it without touching the row.
    /// </summary>
    private Control BuildMoveRow()
    {
        var panel = new StackPanel { Spacing = 4 };

        var header = new TextBlock
        {
            FontSize = 10.5,
            Foreground = new ImmutableSolidColorBrush(0xFFA3A3AA),
            Margin = new Thickness(0, 6, 0, 0),
        };
        header.Bind(TextBlock.TextProperty, new Binding("GroupHeader"));
        header.Bind(Visual.IsVisibleProperty, new Binding("ShowGroupHeader"));
        panel.Children.Add(header);

        var row = new Border
        {
            Padding = new Thickness(6, 3, 6, 3),
            CornerRadius = new CornerRadius(4),
        };
        row.Classes.Add("moverow");
        row.BindClass("on", new Binding("IsPlaying"), null!);
        panel.Children.Add(row);

        // The time gets 30 pixels. The button, tag and duration size to their content, and the
        // star column gives the label whatever width is left, so a long label is the part that
        // gets squeezed.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("30,Auto,*,Auto,Auto"),
            ColumnSpacing = 10,
        };
        row.Child = grid;

        var time = new TextBlock
        {
            FontSize = 12,
            Foreground = new ImmutableSolidColorBrush(0xFF8C8C94),
            VerticalAlignment = VerticalAlignment.Center,
        };
        time.Bind(TextBlock.TextProperty, new Binding("TimeText"));
        // If VMono is missing or is not a FontFamily, the time keeps its default font. The
        // duration repeats the same check.
        if (this.FindResource("VMono") is FontFamily timeFont)
            time.FontFamily = timeFont;
        // With no SetColumn call, the time stays in column 0.
        grid.Children.Add(time);

        var playButton = new Button();
        Grid.SetColumn(playButton, 1);
        playButton.Classes.Add("icon");
        playButton.Bind(Button.CommandProperty, new Binding("PlayCommand"));
        ToolTip.SetTip(playButton, "Play it in the preview");
        var playIcon = new Path
        {
            Data = Geometry.Parse("M1,0 L11,6 L1,12 Z"),
            Width = 11,
            Height = 11,
            Stretch = Stretch.Uniform,
        };
        if (this.FindResource("VText") is IBrush iconBrush)
            playIcon.Fill = iconBrush;
        playButton.Content = playIcon;
        grid.Children.Add(playButton);

        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(label, 2);
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.BindClass("leftout", new Binding("IsLeftOut"), null!);
        label.BindClass("playing", new Binding("IsPlaying"), null!);
        grid.Children.Add(label);

        var leftOutTag = new Border { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(leftOutTag, 3);
        leftOutTag.Classes.Add("needtag");
        // The tag appears exactly when the label gets its leftout class, because both follow
        // IsLeftOut.
        leftOutTag.Bind(Visual.IsVisibleProperty, new Binding("IsLeftOut"));
        leftOutTag.Child = new TextBlock { Text = "left out" };
        grid.Children.Add(leftOutTag);

        var duration = new TextBlock
        {
            FontSize = 11.5,
            Foreground = new ImmutableSolidColorBrush(0xFF8C8C94),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(duration, 4);
        duration.Bind(TextBlock.TextProperty, new Binding("DurationText"));
        if (this.FindResource("VMono") is FontFamily durationFont)
            duration.FontFamily = durationFont;
        grid.Children.Add(duration);

        return panel;
    }
}
