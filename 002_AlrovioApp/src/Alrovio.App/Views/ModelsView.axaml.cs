/*
 * Code-behind that lets the user choose model files in the platform file picker and passes their
 * local paths to the ModelsViewModel bound as DataContext. Both handlers return without doing
 * anything when there is no storage provider or the DataContext is another type.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Alrovio.App.ViewModels;
using System.Linq;

namespace Alrovio.App.Views;

public partial class ModelsView : UserControl
{
    /// <summary>
    /// Both pickers share this filter, so only these three extensions can be chosen.
    /// </summary>
    private static readonly FilePickerFileType ModelFiles =
        new("A model (.wrs, .glb, .gltf)") { Patterns = ["*.wrs", "*.glb", "*.gltf"] };

    public ModelsView() => InitializeComponent();

    /// <summary>Pick one or more model files and add them to the library.</summary>
    private async void OnAdd(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } sp) return;
        if (DataContext is not ModelsViewModel model) return;
        var picked = await sp.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Add a model",
            AllowMultiple = true,
            FileTypeFilter = [ModelFiles]
        });
        // Files without a local path become null and are dropped by OfType<string>, so AddFiles
        // receives only real paths.
        model.AddFiles(picked.Select(f => f.TryGetLocalPath()).OfType<string>());
    }

    /// <summary>Pick a different file for the selected model.</summary>
    private async void OnReplace(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } sp) return;
        if (DataContext is not ModelsViewModel model) return;
        // Only the first chosen file counts. No selection, or a file with no local path, leaves
        // picked null and skips ReplaceFile.
        var picked = (await sp.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Replace the model's file",
            FileTypeFilter = [ModelFiles]
        })).FirstOrDefault()?.TryGetLocalPath();
        if (picked is not null) model.ReplaceFile(picked);
    }
}
