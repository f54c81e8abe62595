/*
 * Opens one of the editor's picker flyouts by name: it runs the matching view-model command, then
 * shows the flyout on its button, found by searching the visual tree.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using Alrovio.App.ViewModels;

namespace Alrovio.App.Views;

public partial class SoundSetEditorView : UserControl
{
    public SoundSetEditorView()
    {
        InitializeComponent();
    }

    // "startfrom" = header start flyout, "crowd"/"arena"/"flex" = picker
    // flyouts of the first, second and third piece rows.
    public async Task ShotPicker(string which)
    {
        if (DataContext is not SoundSetEditorViewModel vm) return;
        // Indexes follow the visual tree's order, so the header button must come first and the
        // piece rows after it.
        var swatches = this.GetVisualDescendants()
            .OfType<Button>()
            .Where(b => b.Flyout is Flyout f
                        && f.FlyoutPresenterClasses.Contains("picker"))
            .ToList();
        int idx = which switch
        {
            "startfrom" => 0,
            "crowd" => 1,
            "arena" => 2,
            "flex" => 3,
            _ => -1
        };
        // An unknown name, or too few picker buttons, does nothing.
        if (idx < 0 || idx >= swatches.Count) return;
        if (idx == 0)
            vm.ShowStartFromCommand.Execute(null);
        else
            await vm.Pieces[idx - 1].ShowPickerCommand.ExecuteAsync(null);
        swatches[idx].Flyout?.ShowAt(swatches[idx]);
    }
}
