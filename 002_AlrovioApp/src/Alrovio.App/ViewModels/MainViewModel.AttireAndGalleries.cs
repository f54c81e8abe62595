using Avalonia.Media.Imaging;
using Alrovio.App.Services;
using Alrovio.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
}

/// <summary>
/// One attire choice on the Replace page.
/// </summary>
public sealed record AttireChoice(int Row, string Name, int Attire, int Of, int Chunk)
{
    /// <summary>
    /// What the attires name as — "Yuka · the recomp's own", "Akane · Attire 7".
    /// </summary>
    public override string ToString() =>
        StandardWrestlers.IsNumber(Row) ? $"{Name} · the recomp's own"
        : Of == 1 ? Name
        : $"{Name} · Attire {Attire}";
}

/// <summary>
/// One tab on the Menu page's Galleries screen.
/// </summary>
public sealed partial class MenuGalleryTab : ObservableObject
{
    public required MenuScreen Screen { get; init; }

    public required MenuGalleriesViewModel Page { get; init; }

    public string Name => Screen.Name;

    /// <summary>
    /// Fixed by the screen's key, not by which tab is open, and it raises no change notice; only
    /// the galleries screen ever shows as on.
    /// </summary>
    public bool IsOn => Screen.Key == "galleries";

    /// <summary>
    /// Set once when the tab is built, unlike the chips' observable flag, so showing a new changed
    /// state needs a new tab.
    /// </summary>
    public bool IsChanged { get; init; }

    [RelayCommand]
    private void Open() => Page.OpenTab(Screen);
}

/// <summary>
/// One girl selector on the Galleries tab.
/// </summary>
public sealed partial class MenuGalleryGirlChip : ObservableObject
{
    [ObservableProperty]
    private bool _isOn;

    [ObservableProperty]
    private bool _isChanged;

    public required string Name { get; init; }

    /// <summary>
    /// Handed to the page unchanged when picked, so it is the page's own girl numbering.
    /// </summary>
    public required int Index { get; init; }

    public required MenuGalleriesViewModel Page { get; init; }

    [RelayCommand]
    private void Pick() => Page.PickGirl(Index);
}

/// <summary>
/// One of a Galleries tab's picture spots.
/// </summary>
public sealed partial class MenuGallerySlotTile : ObservableObject
{
    /// <summary>
    /// Null leaves the spot without a picture; whether it counts as missing is kept apart in
    /// IsMissing.
    /// </summary>
    [ObservableProperty]
    private Bitmap? _picture;

    [ObservableProperty]
    private bool _isOn;

    [ObservableProperty]
    private bool _isChanged;

    [ObservableProperty]
    private bool _isMissing;

    public required int Index { get; init; }

    public required MenuGalleriesViewModel Page { get; init; }

    [RelayCommand]
    private void Pick() => Page.PickSlot(Index);
}

/// <summary>
/// One Shown slot of the Galleries tab.
/// </summary>
public sealed partial class MenuGalleryShownChip : ObservableObject
{
    [ObservableProperty]
    private bool _isOn;

    public required string Name { get; init; }

    public required int Index { get; init; }

    public required MenuGalleriesViewModel Page { get; init; }

    [RelayCommand]
    private void Pick() => Page.PickShown(Index);
}

/// <summary>
/// One number that can be added to the pool, with its picture, name and what is shown for it.
/// </summary>
public sealed record MenuGalleryAddRow(Bitmap? Picture, int Number, string Name, string Shown);
