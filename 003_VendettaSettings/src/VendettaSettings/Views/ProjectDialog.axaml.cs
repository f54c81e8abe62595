/*
 * Lets the user pick a project picture and a zip export path through the window's storage
 * provider, passing each chosen local path to the projects view model. It also focuses the name
 * box and selects its text when the dialog becomes visible in name mode.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using VendettaSettings.ViewModels;

namespace VendettaSettings.Views;

/// <summary>
/// The project dialog's code behind: the two file pickers it needs, and the name box
/// being focused when the dialog opens.
/// </summary>
public partial class ProjectDialog : UserControl
{
    public ProjectDialog()
    {
        InitializeComponent();
        PropertyChanged += (_, e) =>
        {
            if (e.Property == IsVisibleProperty && IsVisible && Model is { IsNameDialog: true })
            {
                // Posting at background priority defers the focus until the newly shown box's
                // pending layout and render work has run.
                Dispatcher.UIThread.Post(() =>
                {
                    NameBox.Focus();
                    NameBox.SelectAll();
                }, DispatcherPriority.Background);
            }
        };
    }

    /// <summary>
    /// Null when the data context is not a projects view model, in which case both pickers return
    /// without opening.
    /// </summary>
    private ProjectsViewModel? Model => DataContext as ProjectsViewModel;

    private async void OnChoosePicture(object? sender, RoutedEventArgs e)
    {
        var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (provider == null || Model is not { } model)
            return;
        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "A picture for the project",
            AllowMultiple = false,
            FileTypeFilter = [new("Pictures (.png, .jpg)") { Patterns = ["*.png", "*.jpg", "*.jpeg"] }],
        });
        // A cancelled picker returns no files, and a file with no local path is ignored, so the
        // model keeps its current picture.
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path)
            model.SetNewPicture(path);
    }

    private async void OnChooseExport(object? sender, RoutedEventArgs e)
    {
        var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (provider == null || Model is not { } model)
            return;
        // A start folder is only suggested when the export path has an existing directory; for
        // "out.zip" the directory is empty, so the picker opens at its default location.
        var folder = Path.GetDirectoryName(model.ExportPath) is { Length: > 0 } dir
                     && Directory.Exists(dir)
            ? await provider.TryGetFolderFromPathAsync(dir)
            : null;
        var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = $"Export {model.SelectedName}",
            SuggestedFileName = Path.GetFileName(model.ExportPath),
            SuggestedStartLocation = folder,
            DefaultExtension = "zip",
            FileTypeChoices = [new("A shared project (.zip)") { Patterns = ["*.zip"] }],
        });
        // A cancelled save dialog yields null, leaving the export path unchanged.
        if (file?.TryGetLocalPath() is { } path)
            model.SetExportPath(path);
    }
}
