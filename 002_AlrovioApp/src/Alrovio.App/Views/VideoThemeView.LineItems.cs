/*
 * Builds one list row in code: a Panel that overlays a caption, a compact button and a wide
 * button, each shown or hidden by a binding to the row's data context (ShowCaption, IsCompact,
 * IsWide). Both buttons run SelectCommand. Each layout shows Detail through a pair of TextBlocks
 * in the same grid cell, one tinted with the VAccent resource and one styled muted, and HasAccent
 * and its negation decide which of the pair is visible.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Alrovio.App.Views;

public partial class VideoThemeView : UserControl
{
    public VideoThemeView()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Each call returns a new control tree. None of its bindings has a source, so they resolve
    /// against the DataContext the Panel inherits wherever it is placed.
    /// </summary>
    private static Control BuildLineItem()
    {
        // A Panel stacks its children in the same space, so the visibility bindings alone keep the
        // caption and the two layouts from being drawn over each other.
        var panel = new Panel();

        // The left 12 and top 12 margins set the caption apart from the row above, and 4 below
        // keeps it close to its line.
        var caption = new TextBlock { Margin = new Thickness(12, 12, 0, 4) };
        caption.Classes.Add("cap");
        caption.Bind(TextBlock.TextProperty, new Binding("Caption"));
        caption.Bind(Visual.IsVisibleProperty, new Binding("ShowCaption"));
        panel.Children.Add(caption);

        var compact = new Button();
        compact.Classes.Add("line");
        compact.Bind(Button.CommandProperty, new Binding("SelectCommand"));
        compact.Bind(Visual.IsVisibleProperty, new Binding("IsCompact"));

        // Index and detail size to their content, and the name takes the rest of the width.
        var compactGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 10
        };

        var index = new TextBlock
        {
            FontSize = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        index.Classes.Add("muted");
        index.Bind(TextBlock.TextProperty, new Binding("Index"));
        compactGrid.Children.Add(index);

        var compactName = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(compactName, 1);
        compactName.Bind(TextBlock.TextProperty, new Binding("Name"));
        compactGrid.Children.Add(compactName);

        var compactAccent = new TextBlock
        {
            FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(compactAccent, 2);
        compactAccent.Bind(TextBlock.TextProperty, new Binding("Detail"));
        // Following the resource observable rather than reading VAccent once lets the brush update
        // when the resource changes.
        compactAccent.Bind(TextBlock.ForegroundProperty, compactAccent.GetResourceObservable("VAccent"));
        compactAccent.Bind(Visual.IsVisibleProperty, new Binding("HasAccent"));
        compactGrid.Children.Add(compactAccent);

        // This shares column 2 with compactAccent. The opposite visibility bindings mean only one
        // of the two shows Detail at a time.
        var compactMuted = new TextBlock
        {
            FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(compactMuted, 2);
        compactMuted.Bind(TextBlock.TextProperty, new Binding("Detail"));
        compactMuted.Classes.Add("muted");
        compactMuted.Bind(Visual.IsVisibleProperty, new Binding("!HasAccent"));
        compactGrid.Children.Add(compactMuted);

        compact.Content = compactGrid;
        panel.Children.Add(compact);

        var wide = new Button();
        wide.Classes.Add("line");
        // Only the wide layout toggles the picked class from IsPicked. The compact button has no
        // such binding.
        wide.BindClass("picked", new Binding("IsPicked"), null!);
        wide.Bind(Button.CommandProperty, new Binding("SelectCommand"));
        wide.Bind(Visual.IsVisibleProperty, new Binding("IsWide"));

        // The name gets a fixed 220 and the kind a fixed 42, leaving the rest for the detail, so
        // long text is cut off with an ellipsis rather than widening the row.
        var wideGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("220,42,*"),
            ColumnSpacing = 10
        };

        var wideName = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        wideName.Bind(TextBlock.TextProperty, new Binding("Name"));
        wideGrid.Children.Add(wideName);

        var kind = new TextBlock
        {
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(kind, 1);
        kind.Bind(TextBlock.TextProperty, new Binding("Kind"));
        wideGrid.Children.Add(kind);

        var wideAccent = new TextBlock
        {
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(wideAccent, 2);
        wideAccent.Bind(TextBlock.TextProperty, new Binding("Detail"));
        wideAccent.Bind(TextBlock.ForegroundProperty, wideAccent.GetResourceObservable("VAccent"));
        wideAccent.Bind(Visual.IsVisibleProperty, new Binding("HasAccent"));
        // The tooltip shows the full Detail when trimming hides part of it.
        wideAccent.Bind(ToolTip.TipProperty, new Binding("Detail"));
        wideGrid.Children.Add(wideAccent);

        var wideMuted = new TextBlock
        {
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(wideMuted, 2);
        wideMuted.Bind(TextBlock.TextProperty, new Binding("Detail"));
        wideMuted.Classes.Add("muted");
        wideMuted.Bind(Visual.IsVisibleProperty, new Binding("!HasAccent"));
        wideMuted.Bind(ToolTip.TipProperty, new Binding("Detail"));
        wideGrid.Children.Add(wideMuted);

        wide.Content = wideGrid;
        panel.Children.Add(wide);

        return panel;
    }
}
