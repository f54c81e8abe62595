using System.Collections.Generic;
using System.Linq;
using Alrovio.App.ViewModels;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

namespace Alrovio.App.Views;

public partial class MainWindow : Window
{
    // Below this width, the main view model is told the window is narrow.
    public const double NarrowUnder = 900;

    public MainWindow()
    {
        InitializeComponent();
        PropertyChanged += (_, e) =>
        {
            // A new DataContext gets the flag at once instead of waiting for the next resize.
            if (e.Property == BoundsProperty || e.Property == DataContextProperty)
            {
                Narrow();
            }
        };
    }

    // Importing is an Avalonia storage concern (requires the main window) —
    // the pick happens here, then hands a local path to the VM.
    private async void OnImport(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel main)
        {
            return;
        }
        IReadOnlyList<IStorageFile> files =
            await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Import a mod",
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("A mod (.zip)") { Patterns = new[] { "*.zip" } },
                },
            });
        // A cancelled pick or a file without a local path gives null, and nothing is imported.
        string? path = files.FirstOrDefault()?.TryGetLocalPath();
        if (path != null)
        {
            main.Share.OpenImport(path);
        }
    }

    private void Narrow()
    {
        // A zero width means the window has no layout yet, so the flag is left alone rather than
        // wrongly set narrow.
        if (DataContext is MainViewModel main && Bounds.Width > 0)
        {
            main.IsNarrow = Bounds.Width < NarrowUnder;
        }
    }
}
