using Alrovio.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

/// <summary>
/// One line in the GD Music menu's catalogue lists - either a heading
/// (<see cref="Heading"/> set, the group label) or a song (its name and
/// length).
/// </summary>
public sealed partial class MusicListLine : ObservableObject
{
    /// <summary>The group name, when this is a heading line; otherwise "".</summary>
    public string Heading { get; init; } = "";

    /// <summary>
    /// The song's category key, when this is a song line; otherwise "".
    /// Named Kind to match the column header button.
    /// </summary>
    public string Kind { get; init; } = "";

    /// <summary>The song's game name, when this is a song line; otherwise "".</summary>
    public string Name { get; init; } = "";

    /// <summary>The song's track name, when this is a video-song line; otherwise "".</summary>
    public string Second { get; init; } = "";

    /// <summary>The song's length ("m:ss"), when this is a song line; otherwise "".</summary>
    public string Length { get; init; } = "";

    /// <summary>
    /// Whether a stage change has overwritten this song's name.
    /// </summary>
    [ObservableProperty] private bool _isChanged;

    /// <summary>
    /// The song's state as a word. The State column reads it.
    /// </summary>
    [ObservableProperty] private string _state = "";

    /// <summary>
    /// The song this row stands for, when it's a song line (not a heading);
    /// the page resolves the picked name and length through it.
    /// </summary>
    public GameSong? Song { get; init; }

    /// <summary>
    /// Whether this song is in the checked set.
    /// </summary>
    [ObservableProperty] private bool _isPicked;

    /// <summary>
    /// The song's video-file artist name as it stood at install ("" while
    /// unchanged), when this is a changed video-song line.
    /// </summary>
    public string ReplacedArtist { get; init; } = "";

    /// <summary>
    /// The song's length at install as "m:ss" ("" while unchanged), set
    /// alongside <see cref="ReplacedArtist"/>.
    /// </summary>
    public string ReplacedLength { get; init; } = "";

    /// <summary>True when this line is a group heading.</summary>
    public bool IsHeading => Heading.Length > 0;

    /// <summary>True when this line is a song row.</summary>
    public bool IsRow => Heading.Length == 0;

    /// <summary>The page that owns these lines - the picks go to it.</summary>
    public required MusicThemeViewModel Page { get; init; }

    /// <summary>
    /// Hands this line to the page to pick.
    /// </summary>
    [RelayCommand]
    private void Click() => Page.Pick(this);
}
