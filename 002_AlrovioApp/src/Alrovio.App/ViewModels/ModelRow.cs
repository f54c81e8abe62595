using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Alrovio.App.Services;
namespace Alrovio.App.ViewModels;
public sealed partial class ModelRow : ObservableObject
{
    public required ModelItem Item { get; init; }
    public required string UsedBy { get; init; }

    /// <summary>
    /// Where a model that was downloaded came from, so the page that shows
    /// them can say so instead of counting it with the models made here.
    /// </summary>
    public string From { get; init; }

    /// <summary>
    /// Who made the work it came off, for a downloaded one.
    /// </summary>
    public string Author { get; init; }

    /// <summary>
    /// A row counts as downloaded exactly when it has a source.
    /// </summary>
    public bool IsDownloaded => From != null;

    /// <summary>
    /// The row's tag as the library tracked them, told apart by who made
    /// the work as well as where it came from.
    /// </summary>
    public string DownloadedTag
        => DownloadLibrary.Tag(From, Author) ?? "";
    public string Name => Item.Name;
    public string Format => Item.Format;

    [ObservableProperty] Bitmap _thumb;
}
