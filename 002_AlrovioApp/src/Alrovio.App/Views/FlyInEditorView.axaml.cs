/*
 * Code-behind for the fly-in editor that opens its start-from picker and Checks flyout on request,
 * and turns the length box's key presses and completion event into CommitLength calls on the view
 * model.
 */
using Avalonia.Controls;
using Alrovio.App.ViewModels;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.VisualTree;
using Avalonia.Input;

namespace Alrovio.App.Views;

public partial class FlyInEditorView : UserControl
{
    public FlyInEditorView() => InitializeComponent();

    /// <summary>
    /// Open the "Start the camera from" picker (screenshots).
    /// </summary>
    public async Task ShotStartFrom()
    {
        await ShowStartFromPickerAsync();
    }

    /// <summary>
    /// Open the flyout of the Checks button.
    /// </summary>
    public void ShotChecks()
    {
        // If no descendant button has the "checks" class, or that button has no flyout, nothing
        // opens.
        var btn = this.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.Classes.Contains("checks"));
        btn?.Flyout?.ShowAt(btn);
    }

    // ── Length TextBox handler ──────────────────────────────
    private void OnLengthKey(object? sender, KeyEventArgs e)
    {
        if (DataContext is not FlyInEditorViewModel vm || sender is not TextBox tb) return;
        if (e.Key == Key.Enter)
        {
            vm.CommitLength(tb.Text ?? "");
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Escape puts LengthText back into the box and throws away the typed value without
            // committing it.
            tb.Text = vm.LengthText;
            e.Handled = true;
        }
    }

    private void OnLengthDone(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not FlyInEditorViewModel vm || sender is not TextBox tb) return;
        // The commit happens only when the text differs from LengthText, so leaving an untouched
        // box commits nothing.
        if (tb.Text != vm.LengthText) vm.CommitLength(tb.Text ?? "");
    }
}
