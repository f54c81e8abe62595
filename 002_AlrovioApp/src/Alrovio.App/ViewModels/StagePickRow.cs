using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Alrovio.App.Services;

namespace Alrovio.App.ViewModels;

/// <summary>One row of the STAGE picker: a heading per section of the game,
/// or a location in it.</summary>
public sealed partial class StagePickRow : ObservableObject
{
    public bool IsHeading { get; init; }
    public required string Text { get; init; }
    public string Line { get; init; } = "";   // the place's own line, if it has one
    public string Right { get; init; } = "";
    public bool IsHere { get; init; }
    public bool IsGame { get; init; }
    /// <summary>The place's picture.</summary>
    [ObservableProperty] private Bitmap? _thumb;
    /// <summary>Ticked by default.</summary>
    [ObservableProperty] private bool _isShown = true;
    public StagePlace? Place { get; init; }    // in a game: where to write the line
    public ArenaItem? Library { get; init; }   // on the standalone: what the other box lists
    [ObservableProperty] private bool _isSelected;
    /// <summary>
    /// Stays -1 unless the row was built with a venue.
    /// </summary>
    public int OriginalVenue { get; init; } = -1;
}
