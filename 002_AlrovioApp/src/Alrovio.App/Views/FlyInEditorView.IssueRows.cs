/*
 * Builds the rows of the error and warning lists and opens the start-from picker. Both row
 * templates call CreateIssueRow, which builds a dot classed by severity next to text bound to the
 * item's Message, and IssueItemsPanel stacks those rows. ShowStartFromPickerAsync first awaits the
 * view model's command, then finds the picker button in the visual tree and shows its flyout.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Alrovio.App.ViewModels;

namespace Alrovio.App.Views;

public partial class FlyInEditorView : UserControl
{
    private static readonly Geometry SkipToStartIcon =
        StreamGeometry.Parse("M3.6 5.5 H6.2 V18.5 H3.6 Z M6.8 12 L13.6 6.6 V17.4 Z M12.6 12 L19.4 6.6 V17.4 Z");

    private static readonly Geometry PlayIcon =
        StreamGeometry.Parse("M8 5.6 V18.4 L19.4 12 Z");

    private static readonly Geometry PauseIcon =
        StreamGeometry.Parse("M6.5 5 H10.5 V19 H6.5 Z M13.5 5 H17.5 V19 H13.5 Z");

    private static readonly Geometry SkipToEndIcon =
        StreamGeometry.Parse("M11.4 12 L4.6 6.6 V17.4 Z M17.2 12 L10.4 6.6 V17.4 Z M17.8 5.5 H20.4 V18.5 H17.8 Z");

    private static readonly Geometry LoopIcon =
        StreamGeometry.Parse("M17 2 L21 6 L17 10 M3 11 V10 A4 4 0 0 1 7 6 H21 M7 22 L3 18 L7 14 M21 13 V14 A4 4 0 0 1 17 18 H3");

    /// <summary>
    /// The data item is ignored here, and each row reaches its item only through the Message
    /// binding on its DataContext.
    /// </summary>
    private static readonly IDataTemplate ErrorRowTemplate =
        new FuncDataTemplate<object>((_, _) => CreateIssueRow("bad"));

    private static readonly IDataTemplate WarningRowTemplate =
        new FuncDataTemplate<object>((_, _) => CreateIssueRow("warn"));

    private static readonly ITemplate<Panel?> IssueItemsPanel =
        new FuncTemplate<Panel?>(() =>
        {
            var panel = new StackPanel();
            // Template priority lets a style override this 5-pixel spacing.
            panel.SetValue(StackPanel.SpacingProperty, 5d, BindingPriority.Template);
            return panel;
        });

    /// <summary>
    /// Adding severityClass beside "dot" lets styles pick a look by class pair, such as dot.bad for
    /// errors or dot.warn for warnings.
    /// </summary>
    private static Control CreateIssueRow(string severityClass)
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("16,*"),
            Margin = new Thickness(0, 2, 0, 2)
        };

        var dot = new Ellipse
        {
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 6, 0, 0)
        };
        dot.Classes.Add("dot");
        dot.Classes.Add(severityClass);
        row.Children.Add(dot);

        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13
        };
        Grid.SetColumn(text, 1);
        text.Bind(TextBlock.TextProperty, new Binding("Message"));
        row.Children.Add(text);

        return row;
    }

    private async Task ShowStartFromPickerAsync()
    {
        // With no FlyInEditorViewModel there is no command to run, so the method returns without
        // opening anything.
        if (DataContext is not FlyInEditorViewModel viewModel)
        {
            return;
        }

        // The command finishes before the flyout opens.
        await viewModel.ShowStartFromCommand.ExecuteAsync(null);

        // Takes the first button in the visual tree whose flyout has the "picker" presenter class;
        // with no match, nothing is shown.
        var pickerButton = this.GetVisualDescendants()
            .OfType<Button>()
            .FirstOrDefault(b => b.Flyout is Flyout flyout && flyout.FlyoutPresenterClasses.Contains("picker"));
        pickerButton?.Flyout?.ShowAt(pickerButton);
    }
}
