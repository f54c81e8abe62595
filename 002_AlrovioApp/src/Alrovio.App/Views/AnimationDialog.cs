/*
 * Lets the user pick, through the platform save picker, where an edited animation is exported as a
 * .zip mod, and hands the chosen local path to the AnimationsViewModel set as DataContext.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Alrovio.App.ViewModels;

namespace Alrovio.App.Views;

/// <summary>
/// Saving an edited animation as a mod: starting point (any move of a category),
/// ready to install or to play (through a project).
/// </summary>
public partial class AnimationDialog : UserControl
{
    public AnimationDialog() => InitializeComponent();

    private AnimationsViewModel? Model => DataContext as AnimationsViewModel;

    async void OnChooseExport(object? sender, RoutedEventArgs e)
    {
        // Returns silently when the control has no storage provider or no matching view model.
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage || Model is not { } model)
            return;
        var dir = System.IO.Path.GetDirectoryName(model.ExportPath);
        // The picker starts in the current export folder only if it exists; otherwise the platform
        // chooses.
        var start = dir is { Length: > 0 } && System.IO.Directory.Exists(dir)
            ? await storage.TryGetFolderFromPathAsync(dir)
            : null;
        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export the animation as a mod",
            SuggestedFileName = System.IO.Path.GetFileName(model.ExportPath),
            SuggestedStartLocation = start,
            DefaultExtension = "zip",
            FileTypeChoices = [new FilePickerFileType("A mod (.zip)") { Patterns = ["*.zip"] }],
        });
        // Cancelling, or a file with no local path, leaves the export path unchanged.
        if (file?.TryGetLocalPath() is { } path)
            model.SetExportPath(path);
    }
}
