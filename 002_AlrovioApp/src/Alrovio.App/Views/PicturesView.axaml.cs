/*
 * Connects the picture view's add, save and replace handlers to the system file dialogs and hands
 * the chosen local paths to the view model. Each handler needs a storage provider from the
 * top-level window and a PicturesViewModel as DataContext, and otherwise returns without doing
 * anything. Saving also needs a selected game, whose file name becomes the suggested name before
 * the model's save is awaited.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Alrovio.App.ViewModels;

namespace Alrovio.App.Views;

public partial class PicturesView : UserControl
{
    /// <summary>
    /// One shared filter limits every dialog to .png files, both as the open filter and as the save
    /// type choice.
    /// </summary>
    private static readonly FilePickerFileType Png = new("A picture (.png)")
    {
        Patterns = new[] { "*.png" },
    };

    public PicturesView() => InitializeComponent();

    private async void OnAdd(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage
            || DataContext is not PicturesViewModel model)
        {
            return;
        }

        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Add pictures",
            AllowMultiple = true,
            FileTypeFilter = new[] { Png },
        });
        // Files without a local path give null and are dropped by OfType, so a cancelled dialog
        // passes an empty sequence.
        model.AddFiles(files.Select(f => f.TryGetLocalPath()).OfType<string>());
    }

    private async void OnSaveGame(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage
            || DataContext is not PicturesViewModel model || model.SelectedGame is not { } game)
        {
            return;
        }

        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save the picture",
            SuggestedFileName = game.FileName,
            DefaultExtension = "png",
            FileTypeChoices = new[] { Png },
            ShowOverwritePrompt = true,
        });
        // A cancelled save dialog returns null, so nothing is saved.
        if (file?.TryGetLocalPath() is { } destination)
        {
            await model.SaveGameAsync(destination);
        }
    }

    private async void OnReplace(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage
            || DataContext is not PicturesViewModel model)
        {
            return;
        }

        // FirstOrDefault gives null when the dialog is cancelled and returns no files.
        var file = (await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Replace the picture",
            FileTypeFilter = new[] { Png },
        })).FirstOrDefault();
        if (file?.TryGetLocalPath() is { } source)
        {
            model.ReplaceFile(source);
        }
    }
}
