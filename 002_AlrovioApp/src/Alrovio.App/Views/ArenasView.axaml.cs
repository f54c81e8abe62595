/*
 * Code-behind for the arenas view that loads its markup, offers a file-type filter matching only
 * *.arena files, and opens the model button's flyout after running the view model's show-models
 * command.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Alrovio.App.Services;
using Alrovio.App.ViewModels;
using Alrovio.Core.Model;

namespace Alrovio.App.Views;

/// <summary>Arenas — master–detail of the .arena files in the project, with a live ring inspector.</summary>
public partial class ArenasView : UserControl
{
    public ArenasView() => InitializeComponent();

    public static readonly FilePickerFileType ArenaFiles = new("An arena (.arena)")
    {
        Patterns = new[] { "*.arena" },
    };

    public void ShotModels()
    {
        // The command runs only when DataContext is an ArenasViewModel. The flyout still opens
        // after that check either way, and the null-conditional call skips it if ModelButton has
        // no flyout.
        if (DataContext is ArenasViewModel vm) vm.ShowModelsCommand.Execute(null);
        ModelButton.Flyout?.ShowAt(ModelButton);
    }
}
