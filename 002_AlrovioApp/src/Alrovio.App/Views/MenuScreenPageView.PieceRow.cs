/*
 * Builds one module-page row in code: a button whose classes, visibility and command follow bound
 * properties of the row's data context. Its three-column grid holds title, detail and duration.
 * The duration column stacks two text blocks with opposite IsRunning bindings, so only one shows
 * at a time.
 */
namespace Alrovio.App.Views;
using Alrovio.App.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using static Alrovio.App.UiStrings;

/// <summary>One module-page row: a clickable full-width button whose inner Grid
/// mirrors the screen builder's piecerow (bold title | muted detail | duration, accent while running, muted otherwise).</summary>
public partial class MenuScreenPageView : UserControl
{
    public MenuScreenPageView() => InitializeComponent();

    private Control BuildPieceRow()
    {
        var row = new Button();
        row.Classes.Add("piecerow");
        // The "on" and "away" classes track IsCurrent and the negation of IsReachable, so styles
        // can restyle the whole row.
        row.BindClass("on", new Binding("IsCurrent"), null);
        row.BindClass("away", new Binding("!IsReachable"), null);
        row.Bind(IsVisibleProperty, new Binding("IsShown"));
        row.Bind(Button.CommandProperty, new Binding("EnterCommand"));

        // Only the title's star column gives up width when space runs short; detail and duration
        // keep their natural size.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 12,
        };
        row.Content = grid;

        var title = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        grid.Children.Add(title);

        var detail = new TextBlock { FontSize = 12 };
        Grid.SetColumn(detail, 1);
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detail.Classes.Add("muted");
        grid.Children.Add(detail);

        var runningDuration = new TextBlock { FontSize = 12 };
        Grid.SetColumn(runningDuration, 2);
        runningDuration.Bind(TextBlock.TextProperty, new Binding("Duration"));
        // The accent brush is looked up once, when the row is built; if it is not found, the
        // foreground is left as is.
        if (this.TryFindResource("VAccent", out var accent))
            runningDuration.Foreground = accent as IBrush;
        runningDuration.Bind(IsVisibleProperty, new Binding("IsRunning"));
        grid.Children.Add(runningDuration);

        // This block shows the same Duration text, muted, for rows that are not running.
        var idleDuration = new TextBlock { FontSize = 12 };
        Grid.SetColumn(idleDuration, 2);
        idleDuration.Bind(TextBlock.TextProperty, new Binding("Duration"));
        idleDuration.Classes.Add("muted");
        idleDuration.Bind(IsVisibleProperty, new Binding("!IsRunning"));
        grid.Children.Add(idleDuration);

        return row;
    }
}
