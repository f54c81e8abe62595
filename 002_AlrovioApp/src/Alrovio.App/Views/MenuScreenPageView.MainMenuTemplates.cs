/*
 * Builds in code the item templates for the menu screen's issue rows, category tabs and chip
 * sections. The constructor wraps each builder in a template, and the item passed to a template is
 * ignored. Every control fetches its values through bindings by property name, resolved against
 * the item it is shown for. This keeps one builder usable for any item that has the named
 * properties.
 */
using Alrovio.App.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Alrovio.App.Views;

/// <summary>
/// Design view of the base (main-menu) screen: the left category list
/// (a label and a change dot per category), one wrapping row of option
/// chips per section, and the readiness issues, each marked as blocking
/// or as a warning.
/// </summary>
public partial class MenuScreenPageView : UserControl
{
    public MenuScreenPageView()
    {
        // Get-only properties can only be assigned in the constructor, so all four templates are
        // set before InitializeComponent runs.
        BlockingIssueTemplate = new FuncDataTemplate<object>((_, _) => BuildIssueRow("bad"));
        WarningIssueTemplate = new FuncDataTemplate<object>((_, _) => BuildIssueRow("warn"));
        CategoryTabTemplate = new FuncDataTemplate<object>((_, _) => BuildCategoryTab());
        ChipSectionTemplate = new FuncDataTemplate<object>((_, _) => BuildChipSection());
        InitializeComponent();
    }

    /// <summary>Row for an issue that blocks starting.</summary>
    public IDataTemplate BlockingIssueTemplate { get; }

    /// <summary>Row for an issue that only warns.</summary>
    public IDataTemplate WarningIssueTemplate { get; }

    /// <summary>Button for one category in the left list.</summary>
    public IDataTemplate CategoryTabTemplate { get; }

    /// <summary>Titled section holding its option chips.</summary>
    public IDataTemplate ChipSectionTemplate { get; }

    /// <summary>Lays the category tabs out horizontally, wrapping as needed.</summary>
    public static ITemplate<Panel> TabsPanelTemplate { get; } =
        new FuncTemplate<Panel>(() => new WrapPanel { Orientation = Orientation.Horizontal });

    private static Control BuildIssueRow(string severityClass)
    {
        // The fixed 16 px column holds the severity dot, and the message takes the rest of the
        // width.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("16,*"),
            Margin = new Thickness(0, 2, 0, 2),
        };

        var dot = new Ellipse
        {
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 6, 0, 0),
        };
        dot.Classes.Add("dot");
        // The "bad" or "warn" class passed in is all that tells the two issue templates apart.
        dot.Classes.Add(severityClass);
        row.Children.Add(dot);

        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
        };
        Grid.SetColumn(text, 1);
        text.Bind(TextBlock.TextProperty, new Binding("Message"));
        row.Children.Add(text);

        return row;
    }

    /// <summary>
    /// This is an instance method because FindResource starts its lookup from this view.
    /// </summary>
    private Control BuildCategoryTab()
    {
        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding("Label"));

        var changeDot = new Ellipse
        {
            Width = 6,
            Height = 6,
            Fill = this.FindResource("VAccent") as IBrush,
            VerticalAlignment = VerticalAlignment.Center,
        };
        changeDot.Bind(Visual.IsVisibleProperty, new Binding("HasChanges"));

        var tab = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children = { label, changeDot },
            },
        };
        tab.Classes.Add("tab");
        // This adds the "on" class while IsSelected is true and removes it when it is false.
        tab.BindClass("on", new Binding("IsSelected"), null);
        tab.Bind(Button.CommandProperty, new Binding("SelectCommand"));

        return tab;
    }

    private Control BuildChipSection()
    {
        var section = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(0, 0, 0, 4),
        };

        var title = new TextBlock
        {
            FontSize = 12,
            Width = 112,
            Margin = new Thickness(0, 6, 0, 0),
        };
        title.Classes.Add("muted");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        // A hidden title takes no space, so the Auto column shrinks to zero and the chips start at
        // the left edge.
        title.Bind(Visual.IsVisibleProperty, new Binding("HasTitle"));
        section.Children.Add(title);

        var chips = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel>(() => new WrapPanel()),
            ItemTemplate = new FuncDataTemplate<MenuShownChip>((_, _) => BuildChipCard()),
        };
        Grid.SetColumn(chips, 1);
        chips.Bind(ItemsControl.ItemsSourceProperty, new Binding("Chips"));
        section.Children.Add(chips);

        return section;
    }
}
