/*
 * Picks video files with the platform's storage picker and hands their local paths to the view
 * model, either adding several or replacing one. Each handler looks up the storage provider from
 * the hosting top-level and the view model from DataContext, and quietly returns if either is
 * missing.
 */
using System.Linq;

using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

using Alrovio.App.Services;
using Alrovio.App.ViewModels;

namespace Alrovio.App.Views;

public partial class VideoFilesView : UserControl
{
  /// The file types the pickers offer.
  public static readonly FilePickerFileType Videos = new("A video")
  {
    Patterns = VideoFileLibrary.Extensions.Select(e => "*" + e).ToList()
  };

  public VideoFilesView() => InitializeComponent();

  private async void OnAdd(object? sender, RoutedEventArgs e)
  {
    var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
    if (provider is null || DataContext is not VideoFilesViewModel model)
      return;

    var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
    {
      Title = "Add videos",
      AllowMultiple = true,
      FileTypeFilter = [Videos]
    });
    // OfType<string> drops picked files that have no local path, so the view model receives only
    // usable paths.
    model.AddFiles(files.Select(f => f.TryGetLocalPath()).OfType<string>());
  }

  private async void OnReplace(object? sender, RoutedEventArgs e)
  {
    var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
    if (provider is null || DataContext is not VideoFilesViewModel model)
      return;

    var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
    {
      Title = "Replace the video",
      FileTypeFilter = [Videos]
    });
    // Cancelling the picker yields no files, so FirstOrDefault is null and nothing is replaced.
    if (files.FirstOrDefault()?.TryGetLocalPath() is { } path)
      model.ReplaceFile(path);
  }
}
