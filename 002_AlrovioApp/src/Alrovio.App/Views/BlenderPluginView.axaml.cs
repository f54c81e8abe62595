/*
 * Saves the Blender plugin zip where the user picks: a save dialog opens in Downloads with the
 * model's zip name, and the chosen local path goes to the view model's Save.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

namespace Alrovio.App.Views;

public partial class BlenderPluginView : UserControl
{
    public BlenderPluginView() => InitializeComponent();

    private async void OnDownload(object? sender, RoutedEventArgs e)
    {
        var storage = TopLevel.GetTopLevel(this)?.StorageProvider;
        // Quietly does nothing when the control has no window storage provider or its data context
        // is not the plugin view model.
        if (storage is null || DataContext is not Alrovio.App.ViewModels.BlenderPluginViewModel model) return;

        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Download the Blender plugin",
            SuggestedFileName = model.ZipName,
            SuggestedStartLocation = await storage.TryGetWellKnownFolderAsync(WellKnownFolder.Downloads),
            DefaultExtension = "zip",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("A Blender extension (.zip)") { Patterns = new[] { "*.zip" } },
            },
        });
        // A cancelled dialog or a file without a local path yields null, so nothing is saved.
        var path = file?.TryGetLocalPath();
        if (path is not null) model.Save(path);
    }
}
