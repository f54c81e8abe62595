/*
 * Builds, in code, a clickable row that shows a screen's title and creation text, with a "now"
 * label on the right. All bindings are by property name against the row's data context, so the
 * same builder serves any item exposing those properties.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Alrovio.App.Views;

public partial class MenuScreenPageView : UserControl
{
    private Button BuildScreenRow()
    {
        // The star column takes the remaining width for the text stack, while the auto column
        // shrinks to the label, keeping it at the right edge.
        var columnDefinitions = new ColumnDefinitions(); columnDefinitions.Capacity = 2; columnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star))); columnDefinitions.Add(new ColumnDefinition(new GridLength(0, GridUnitType.Auto)));
        var stackPanel = new StackPanel();
        var textBlock = new TextBlock();
        textBlock.Bind(TextBlock.TextProperty, new Binding("Title"));
        textBlock.FontSize = 13.5;
        textBlock.FontWeight = FontWeight.Bold;
        var textBlock1 = new TextBlock();
        textBlock1.Bind(TextBlock.TextProperty, new Binding("Created"));
        textBlock1.FontSize = 12;
        textBlock1.Classes.Add("muted");
        var textBlock2 = new TextBlock();
        Grid.SetColumn(textBlock2, 1);
        textBlock2.Text = "now";
        textBlock2.FontSize = 12;
        // When the resource lookup fails, the label keeps its default foreground.
        if (this.TryFindResource("VAccent", out var accent))
            textBlock2.Foreground = accent as IBrush;
        textBlock2.Bind(TextBlock.IsVisibleProperty, new Binding("IsCurrentScreen"));
        textBlock2.VerticalAlignment = VerticalAlignment.Center;
        var button = new Button();
        button.Classes.Add("piecerow");
        // Driven by the same flag as the label's visibility, so highlight and label appear
        // together.
        button.BindClass("on", new Binding("IsCurrentScreen"), null);
        button.Bind(Button.CommandProperty, new Binding("GenerateChartCommand"));
        // The stack panel sets no column, so it sits in column 0.
        var grid = new Grid(); button.Content = grid; grid.ColumnDefinitions = columnDefinitions; var controls = grid.Children; controls.Add(stackPanel); var controls1 = stackPanel.Children; controls1.Add(textBlock); controls1.Add(textBlock1); controls.Add(textBlock2);
        return button;
    }
}
