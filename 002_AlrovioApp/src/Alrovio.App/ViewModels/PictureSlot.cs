using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media.Imaging;

namespace Alrovio.App.ViewModels;

/// <summary>One picture slot: its size text, its thumbnail when one is there,
/// and whether it has a problem.</summary>
public sealed partial class PictureSlot : ObservableObject
{
    public required string Label { get; init; }
    public required string SizeText { get; init; }
    public required bool HasProblem { get; init; }
    /// <summary>
    /// The four flags below all read Thumb, so a thumbnail that loads later must raise them too, or
    /// the view keeps showing the placeholder.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPicture), nameof(ShowsTyped),
                          nameof(ShowsPlus), nameof(ShowsNamed))]
    private Bitmap? _thumb;
    public string Typed { get; init; } = "";       // what the file is called
    public string Named { get; init; } = "";
    public required IRelayCommand Choose { get; init; }

    public bool HasPicture => Thumb is not null;
    public bool ShowsTyped => Thumb is null && Typed.Length > 0;
    public bool ShowsNamed => Thumb is null && Named.Length > 0;
    /// <summary>
    /// The plus shows only with no thumbnail and both texts empty. ShowsTyped and ShowsNamed can
    /// both be true at once.
    /// </summary>
    public bool ShowsPlus => Thumb is null && Typed.Length == 0 && Named.Length == 0;
}
