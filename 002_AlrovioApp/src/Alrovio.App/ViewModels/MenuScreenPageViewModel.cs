using Avalonia.Media.Imaging;

using Alrovio.App.Services;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

/// <summary>
/// A single piece tile on the menu screen grid. Name, Picture and Words
/// bind to the tile. The red state lives in the tile too: whether it has
/// been changed.
/// </summary>
public sealed partial class MenuPieceTile : ObservableObject
{
    private string _name = "";
    /// <summary>
    /// Required, yet still raises a change notice on set, like the generated properties beside it.
    /// </summary>
    public required string Name { get => _name; set => SetProperty(ref _name, value); }

    [ObservableProperty] private string _words = "";
    [ObservableProperty] private Bitmap? _picture;

    // Whether the picture is dark. Notified alongside the back it decides.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PictureBack))]
    private bool _isDark;

    // What states the tile carries.
    [ObservableProperty] private bool _isChanged;           // shows red rather than the piece itself
    [ObservableProperty] private bool _isPicked;            // the amber edge of the picked piece
    public required MenuScreenPageViewModel Page { get; init; }
    // The piece the tile shows.
    public required MenuPiece Piece { get; init; }
    // The whole line and tip too, for the popup.
    public IReadOnlyList<MenuPiece> Line { get; init; }
    public IReadOnlyList<MenuPiece> Tip { get; init; }
    /// <summary>
    /// Exactly one of these is true. Neither raises a notice, since Piece is fixed at init.
    /// </summary>
    public bool IsWords => Piece.IsWords;
    public bool IsPicture => !Piece.IsWords;

    // The backs are frozen once rather than made on every rebuild.
    // A picture reads against whichever of the two it is not: a dark
    // picture gets the light back, a light one the dark back.
    private static readonly Avalonia.Media.IBrush DarkBack =
        new Avalonia.Media.Immutable.ImmutableSolidColorBrush(
            Avalonia.Media.Color.Parse("#0e0e10"));
    private static readonly Avalonia.Media.IBrush LightBack =
        new Avalonia.Media.Immutable.ImmutableSolidColorBrush(
            Avalonia.Media.Color.Parse("#8a8a92"));
    public Avalonia.Media.IBrush PictureBack => IsDark ? LightBack : DarkBack;
    // The red state in words.
    partial void OnIsChangedChanged(bool value) => OnPropertyChanged(nameof(State));
    public string State => IsChanged ? "changed" : "original";

    [RelayCommand]
    private void Pick() => Page.PickTile(this);
}

/// <summary>
/// A row of the popup list. Wider than a tile, so it tells more: its title,
/// its state, and on Others how many screens it is on.
/// </summary>
public sealed partial class MenuPieceRow : ObservableObject
{
    public required string Key { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// The title counts these unless Shows is set. With Shows at 1 and five pieces, the title is
    /// the bare name.
    /// </summary>
    public required IReadOnlyList<MenuPiece> Pieces { get; init; }
    /// <summary>
    /// The count the title shows, in place of the number of pieces when set.
    /// </summary>
    public int? Shows { get; init; }
    public required int ScreenCount { get; init; }
    public required bool OnOthers { get; init; }
    public required MenuScreenPageViewModel Page { get; init; }
    // The word as the row's headline. A word that shows more than once
    // lists it as "that · 5".
    public string Title => (Shows ?? Pieces.Count) > 1
        ? $"{Name} \u00b7 {Shows ?? Pieces.Count}" : Name;
    /// <summary>
    /// Empty unless on Others with a nonzero count. For example, 1 gives "1 screen" and 3 gives "3
    /// screens".
    /// </summary>
    public string ScreensText => OnOthers && ScreenCount != 0
        ? (ScreenCount == 1 ? "1 screen" : $"{ScreenCount} screens") : "";

    // The state in words, whether it is changed, and whether it is picked.
    [ObservableProperty] private string _state = "original";
    /// <summary>
    /// Unlike on the tile, State here does not follow IsChanged; each is set on its own.
    /// </summary>
    [ObservableProperty] private bool _isChanged;
    [ObservableProperty] private bool _isPicked;            // the amber edge of the picked piece

    // Whether the row is in view and whether it is listed.
    [ObservableProperty] private bool _isInView = true;
    /// <summary>
    /// Both start true, so a new row shows until set otherwise.
    /// </summary>
    [ObservableProperty] private bool _isListed = true;
    [RelayCommand] private void Pick() => Page.PickFromList(this);
}
