using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alrovio.App.ViewModels;

/// <summary>
/// One row of the chooser - the current value, which fills the selector's closed side,
/// or a candidate, which both fills it once picked and is the row the dropdown lists.
/// A row either shows a thumbnail, or a name and, where there is one, a line over it.
/// </summary>
public sealed partial class ChooserRow : ObservableObject
{
    public required string Key { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// HasThumb, ShowsTyped and ShowsNone all read Thumb, so all three are raised with it. Typed is
    /// init-only and needs no notice of its own.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasThumb), nameof(ShowsTyped), nameof(ShowsNone))]
    private Bitmap _thumb;

    /// <summary>The width of the tile the thumbnail sits in.</summary>
    public double TileWidth { get; init; } = 132;

    public double ThumbHeight { get; init; } = 150;
    public bool HasThumb => Thumb is not null;

    /// <summary>
    /// A value sitting in the entry with no thumbnail to show for it.
    /// </summary>
    public bool ShowsTyped => Thumb is null && Typed.Length > 0;

    /// <summary>
    /// Nothing at all - the ghost in the entry waiting for who is wanted.
    /// </summary>
    public bool ShowsNone => Thumb is null && Typed.Length == 0;

    public string Typed { get; init; } = "";

    /// <summary>
    /// What is wrong with whatever fills the entry, if something is.
    /// </summary>
    public string Problem { get; init; } = "";
    public bool HasProblem => Problem.Length > 0;

    /// <summary>
    /// Whether something else on the sheet points at it.
    /// </summary>
    public bool InUse { get; init; }

    /// <summary>Whether the row has a line to show.</summary>
    public bool HasLine => Line.Length > 0;

    public required string Line { get; init; }
    [ObservableProperty] private bool _isSelected;
    public required RosterEditorViewModel Page { get; init; }
}
