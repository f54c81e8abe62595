/*
 * Builds the project list's rows in code and lets the view import projects when text is dropped
 * onto it. Each row is a button whose parts bind to one item's Name, Path, IsOpen, OpenLabel,
 * Modified and IsSelected. The row's command comes from the enclosing UserControl's view model, so
 * that view model must expose OpenProjectCommand. All three constructor handlers are registered
 * for bubbling events, so they also see events raised by any descendant.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Alrovio.App.Services;
using Alrovio.App.ViewModels;

namespace Alrovio.App.Views;

public partial class ProjectsView : UserControl
{
    public ProjectsView()
    {
        InitializeComponent();
        // Dropped text goes to the view model's Import. If the DataContext is not a
        // ProjectsViewModel, the drop is ignored.
        AddHandler(DragDrop.DropEvent, (_, e) =>
            (DataContext as ProjectsViewModel)?.Import(e.DataTransfer.TryGetText()), RoutingStrategies.Bubble);
        // A payload that offers text gets the Copy effect. Any other payload gets None, which
        // refuses the drop.
        AddHandler(DragDrop.DragOverEvent, (_, e) =>
            e.DragEffects = e.DataTransfer.Formats.Contains(DataFormat.Text) ? DragDropEffects.Copy : DragDropEffects.None,
            RoutingStrategies.Bubble);
        // Catches the wizard's own "New Project" button (the page content lives under the floating dialog).
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            // The button is matched by its literal Content string, so changing that label text
            // stops the match. Post queues the reopen on the UI thread instead of running it
            // inside the click handling.
            if (e.Source is Button { Content: "New Project" })
                Dispatcher.UIThread.Post(() => DialogService.Current?.ReopenProjectList());
        }, RoutingStrategies.Bubble);
    }

    /// <summary>
    /// Each item gets a new row, whatever its type. The bindings inside the row resolve against
    /// that item as DataContext.
    /// </summary>
    private static IDataTemplate CreateProjectRowTemplate() =>
        new FuncDataTemplate<object>((_, _) => BuildProjectRow());

    /// <summary>
    /// Rows flow in a WrapPanel and move onto a new line when the width runs out.
    /// </summary>
    private static ITemplate<Panel> CreateProjectsPanel() =>
        new FuncTemplate<Panel>(() => new WrapPanel());

    private static Control BuildProjectRow()
    {
        var row = new Button { Margin = new Thickness(0, 0, 0, 2) };
        row.Classes.Add("pickrow");
        row.BindClass("on", new Binding("IsSelected"), null);
        // An empty binding passes the item itself, so the command receives the clicked project.
        row.Bind(Button.CommandParameterProperty, new Binding());
        // The row's own DataContext is the item, so the command is looked up on the DataContext of
        // the nearest UserControl ancestor.
        row.Bind(Button.CommandProperty, new Binding("DataContext.OpenProjectCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 10
        };
        row.Content = grid;

        var arrow = new TextBlock { Text = "▶", FontSize = 10, VerticalAlignment = VerticalAlignment.Center };
        arrow.Classes.Add("muted");
        grid.Children.Add(arrow);

        var details = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(details, 1);
        grid.Children.Add(details);

        var name = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.Bold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        details.Children.Add(name);

        var path = new TextBlock
        {
            FontSize = 11.5,
            Foreground = new ImmutableSolidColorBrush(0xFFB4B4BC),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        path.Bind(TextBlock.TextProperty, new Binding("Path"));
        // Path and OpenLabel take turns on the second line: the path shows while the project is
        // closed and the label while it is open.
        path.Bind(Visual.IsVisibleProperty, new Binding("!IsOpen"));
        details.Children.Add(path);

        var status = new TextBlock
        {
            FontSize = 11.5,
            Foreground = new ImmutableSolidColorBrush(0xFF9CCAFF),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        status.Bind(TextBlock.TextProperty, new Binding("OpenLabel"));
        status.Bind(Visual.IsVisibleProperty, new Binding("IsOpen"));
        details.Children.Add(status);

        var modified = new TextBlock
        {
            FontSize = 12,
            Foreground = new ImmutableSolidColorBrush(0xFFB4B4BC),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(modified, 2);
        modified.Bind(TextBlock.TextProperty, new Binding("Modified"));
        grid.Children.Add(modified);

        return row;
    }
}
