/*
 * Handles the add-choice action: opens a multi-select picker filtered to video types and passes
 * the local paths of the chosen files to the view model.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Alrovio.App.ViewModels;

namespace Alrovio.App.Views;

public partial class VideoThemeView : UserControl
{
    public VideoThemeView()
    {
        InitializeComponent();
    }

    private async void OnAddChoice(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } provider
            || DataContext is not VideoThemeViewModel model)
            return;

        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Add a video file",
            AllowMultiple = true,
            FileTypeFilter = [VideoFilesView.Videos],
        });
        // Files with no local path give null and are dropped by OfType.
        model.AddChoiceFiles(files.Select(f => f.TryGetLocalPath()).OfType<string>());
    }
}
