/*
 * Lets the user pick a single ROM file or a folder through the platform's native pickers and
 * passes the chosen local path to the bound LinkedGamesViewModel. Each handler gets the storage
 * provider from the window that hosts the control.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Alrovio.App.ViewModels;

namespace Alrovio.App.Views;

public partial class LinkedGamesView : UserControl
{
    public LinkedGamesView() => InitializeComponent();

    private async void OnAddRom(object? sender, RoutedEventArgs e)
    {
        var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
        // Does nothing if the control has no hosting window yet, or if its DataContext is not a
        // LinkedGamesViewModel, so no picker opens.
        if (provider is null || DataContext is not LinkedGamesViewModel model) return;
        IReadOnlyList<IStorageFile> files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "An AKI game's ROM",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("N64 ROM (.z64, .v64, .n64)") { Patterns = new[] { "*.z64", "*.v64", "*.n64" } } },
        });
        // A cancelled picker returns an empty list, and a file with no local filesystem path gives
        // null; in both cases the model is not called.
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } p)
            await model.AddRomAsync(p);
    }

    private async void OnPick(object? sender, RoutedEventArgs e)
    {
        var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (provider is null || DataContext is not LinkedGamesViewModel model) return;
        IReadOnlyList<IStorageFolder> folders = await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "The folder Def Jam Vendetta Recompiled is in",
            AllowMultiple = false,
        });
        // Same guard as for the ROM, but Pick runs synchronously, so nothing is awaited.
        if (folders.Count > 0 && folders[0].TryGetLocalPath() is { } path)
            model.Pick(path);
    }
}
