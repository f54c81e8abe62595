/*
 * Lets the user hand a shared project archive to the projects view model, either by choosing one
 * .zip in a file picker or by dropping a file onto the view. Both paths resolve a local file path
 * and pass it to PickImport. The view model is looked up from the DataContext each time it is
 * needed.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using VendettaSettings.ViewModels;

namespace VendettaSettings.Views;

public partial class PlayView : UserControl
{
    public PlayView()
    {
        InitializeComponent();
        // Listening on Bubble as well as Direct lets drags and drops over child controls reach
        // these handlers.
        AddHandler(
            DragDrop.DropEvent,
            OnDrop,
            Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble
        );
        AddHandler(
            DragDrop.DragOverEvent,
            OnDragOver,
            Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble
        );
    }

    /// <summary>
    /// Null whenever DataContext is not a MainViewModel, and the handlers then do nothing.
    /// </summary>
    private ProjectsViewModel? Model => DataContext is MainViewModel vm ? vm.Projects : null;

    private async void OnImport(object? sender, RoutedEventArgs e)
    {
        if (
            TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage
            || Model is not { } model
        )
            return;
        var picked = await storage.OpenFilePickerAsync(
            new FilePickerOpenOptions
            {
                Title = "A shared project to import (its .zip)",
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType("A shared project (.zip)") { Patterns = ["*.zip"] },
                ],
            }
        );
        // Picks without a local file system path are ignored.
        if (picked.Count > 0 && picked[0].TryGetLocalPath() is { } path)
            model.PickImport(path);
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // Any file is accepted here, not only .zip.
        e.DragEffects = e.DataTransfer.Contains(DataFormat.File)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
    }

    private void OnDrop(object? sender, DragEventArgs e)
    {
        if (Model is not { } model)
            return;
        // Only the first dropped file is imported, and the rest are ignored.
        var file = e.DataTransfer.TryGetFiles()?.FirstOrDefault();
        if (file?.TryGetLocalPath() is { } path)
            model.PickImport(path);
    }
}
