using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrovio.App.Services;

namespace Alrovio.App.ViewModels;

/// One tile of the screen catalogue. The picture stays empty until the player's own page has
/// been drawn; after that, the menu theme's screens are drawn one by one on page of their own,
/// and each picture is shown when it has been.
public sealed partial class MenuScreenTile : ObservableObject
{
    public required MenuScreen Screen { get; init; }
    public string Name => Screen.Name;
    public required int Changes { get; init; }
    public bool IsChanged => Changes > 0;
    public string State => IsChanged ? $"changed · {Changes}" : "original";
    public required MenuThemeViewModel Page { get; init; }
    /// The height of a tile's picture, lower when the page is wide.
    public double PictureHeight => Page.IsWide ? 60 : 78;
    /// What the tile shows: the picture an earlier theme drew, until the screen's own picture
    /// has been drawn.
    [ObservableProperty] private Bitmap? _picture;

    [RelayCommand]
    private void Open() => Page.OpenScreen(Screen);

    /// <summary>
    /// Sets the picture twice: first to what can be shown now, then to this theme's own drawing. A
    /// null result keeps the earlier picture, so a tile never goes blank when drawing stops or
    /// fails.
    /// </summary>
    public async Task LoadAsync(MenuThemeDrawings drawings)
    {
        // The fonts' and colours' tiles map to "main-menu", so several tiles wait on one drawn
        // picture.
        var view = MenuThemeDrawings.TileView(Screen.Key);
        Picture = drawings.TileNow(view);
        var drawn = await drawings.TileAsync(view);
        if (drawn is not null) Picture = drawn;
    }
}
