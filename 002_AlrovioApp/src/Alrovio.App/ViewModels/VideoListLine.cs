/*
 * Holds the view-model objects for rows in a video listing and for choice tiles. Each row or tile
 * keeps its owning VideoThemeViewModel and forwards a click or pick to it through a generated
 * command. A row's heading, folder and movie flags are computed from which init values are set.
 */
using System.IO;
using Alrovio.App.Services;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

/// <summary>
/// One line in the video listing: a heading, a folder or a movie.
/// </summary>
public sealed partial class VideoListLine : ObservableObject
{
    public string Heading { get; init; } = "";
    public bool IsHeading => Heading.Length > 0;

    public string Fold { get; init; } = "";
    public bool IsFold => Fold.Length > 0;

    public required VideoThemeViewModel Page { get; init; }

    public GameMovie? Movie { get; init; }
    public bool IsMovie => Movie is not null;

    public string Name { get; init; } = "";
    [ObservableProperty]
    private string _state = "";
    public string Length { get; init; } = "";

    [ObservableProperty]
    private bool _isChanged;

    [ObservableProperty]
    private bool _isPicked;

    [ObservableProperty]
    private bool _isOpen;

    /// <summary>
    /// Arrow is computed from IsOpen and raises no change of its own, so this keeps a bound arrow
    /// in step when the row opens or closes.
    /// </summary>
    partial void OnIsOpenChanged(bool value) { OnPropertyChanged(nameof(Arrow)); }

    /// <summary>The open/closed arrow, by IsOpen.</summary>
    public string Arrow => IsOpen ? "▼" : "▶";

    /// <summary>
    /// A null Movie gives false.
    /// </summary>
    public bool IsStory => Movie?.Group == "story";

    [RelayCommand]
    private void Click() { Page.Clicked(this); }
}

/// <summary>A choice tile: a file's thumbnail and name.</summary>
public sealed partial class VideoChoiceTile : ObservableObject
{
    public required VideoFileRow File { get; init; }
    public string Name => File.Name;

    public required string Line { get; init; }
    public Bitmap? Thumb => File.Thumb;

    public bool InUse { get; init; }

    [ObservableProperty]
    private bool _isPicked;

    /// <summary>
    /// Thumb reads through to File.Thumb, so bindings see a new thumbnail only after this is
    /// called.
    /// </summary>
    public void RaiseThumb() { OnPropertyChanged(nameof(Thumb)); }

    [RelayCommand]
    private void Pick() { Page.PickChoice(this); }

    public required VideoThemeViewModel Page { get; init; }
}
