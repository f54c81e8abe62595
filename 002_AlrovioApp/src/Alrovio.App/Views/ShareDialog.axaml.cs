using Alrovio.App.ViewModels;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

namespace Alrovio.App.Views;

public partial class ShareDialog : UserControl
{
    public ShareDialog()
    {
        InitializeComponent();
    }

    /// <summary>Open the madeFor dropdown (for the home screenshot).</summary>
    public void ShotMadeFor() => MadeForButton.Flyout?.ShowAt(MadeForButton);

    /// <summary>
    /// Choose… opens the system save panel, which picks the folder
    /// and the file name both.
    /// </summary>
    private async void OnChoose(object? sender, RoutedEventArgs e)
    {
        // Without an attached window there is no top level, so nothing opens.
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not IStorageProvider storage
            || DataContext is not ShareViewModel model) return;

        // Start where the mod is going, with its file name already written.
        var folder = Path.GetDirectoryName(model.ExportPath) is { } dir && Directory.Exists(dir)
            ? await storage.TryGetFolderFromPathAsync(dir)
            : null;

        // When the export folder is missing, the start location is null and the picker starts
        // where it likes.
        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = model.ExportWhat,
            SuggestedFileName = Path.GetFileName(model.ExportPath),
            SuggestedStartLocation = folder,
            DefaultExtension = "zip",
            FileTypeChoices =
            [
                new FilePickerFileType("A mod (.zip)")
                {
                    Patterns = ["*.zip"],
                }
            ],
        });

        // Cancelling gives a null file, and a file with no local path is ignored too, so the
        // export path stays unchanged.
        if (file?.TryGetLocalPath() is { } path)
            model.SetExportPath(path);
    }
}
