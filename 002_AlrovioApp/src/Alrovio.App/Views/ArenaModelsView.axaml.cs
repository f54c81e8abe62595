/*
 * Opens the platform file picker, filtered to .arena files, and hands the chosen local paths to
 * the ArenaModelsViewModel set as DataContext. One handler adds several files; the other replaces
 * the file with one.
 */
using System.Linq;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Controls;
using Alrovio.App.ViewModels;

namespace Alrovio.App.Views;

public partial class ArenaModelsView : UserControl
{
    private static readonly FilePickerFileType ModelFiles = new("An arena model (.arena)")
    {
        Patterns = new[] { "*.arena" },
    };

    public ArenaModelsView() => InitializeComponent();

    private async void OnAdd(object? sender, RoutedEventArgs e)
    {
        var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
        // Returns silently when no top-level window exists or the DataContext is another type.
        if (provider is null || DataContext is not ArenaModelsViewModel model) return;

        var picked = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Add a model",
            AllowMultiple = true,
            FileTypeFilter = new[] { ModelFiles },
        });
        // OfType<string> drops picks whose local path is null, and a cancelled picker yields an
        // empty list.
        model.AddFiles(picked.Select(f => f.TryGetLocalPath()).OfType<string>());
    }

    private async void OnReplace(object? sender, RoutedEventArgs e)
    {
        var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (provider is null || DataContext is not ArenaModelsViewModel model) return;

        var picked = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Replace the model's file",
            FileTypeFilter = new[] { ModelFiles },
        });
        // Only the first pick is used, so cancelling or picking a non-local file leaves the model
        // unchanged.
        var path = picked.FirstOrDefault()?.TryGetLocalPath();
        if (path is not null) model.ReplaceFile(path);
    }
}
