/*
 * Lets the user pick audio files with the platform file picker and passes their local paths to the
 * MusicFilesViewModel set as DataContext. Both handlers do nothing if there is no storage provider
 * or the data context is another type. Adding allows several files at once; replacing uses only
 * the first file chosen.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Alrovio.App.ViewModels;
using Alrovio.App.Services;
using Avalonia;
using Avalonia.Collections;

namespace Alrovio.App.Views;

public partial class MusicFilesView : UserControl
{
    /// <summary>
    /// Each library extension gets a leading "*", so an extension ".x" becomes the pattern "*.x".
    /// </summary>
    public static readonly FilePickerFileType Songs = new("Audio")
    {
        Patterns = MusicFileLibrary.Extensions.Select(e => "*" + e).ToList(),
    };

    public MusicFilesView()
    {
        InitializeComponent();
    }

    private async void OnAdd(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } provider
            || DataContext is not MusicFilesViewModel model)
        {
            return;
        }
        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Create new",
            AllowMultiple = true,
            FileTypeFilter = [Songs],
        });
        if (files.Count > 0)
        {
            // TryGetLocalPath gives null for files without a local path; OfType<string> drops
            // those.
            model.AddFiles(files.Select(f => f.TryGetLocalPath()).OfType<string>());
        }
    }

    private async void OnReplace(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } provider
            || DataContext is not MusicFilesViewModel model)
        {
            return;
        }
        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Replace the file",
            FileTypeFilter = [Songs],
        });
        // A cancelled picker returns an empty list, so FirstOrDefault is null and nothing is
        // replaced.
        if (files.FirstOrDefault()?.TryGetLocalPath() is { } path)
        {
            model.ReplaceFile(path);
        }
    }
}
