using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alrovio.App.ViewModels;

/// <summary>
/// One column of equal swatches and what is walked when that one is the group that
/// matters. <see cref="All"/> is the order picking goes by. <see cref="IsShown"/>
/// tells whether the column is showing.
/// </summary>
public sealed partial class ChooserGroup : ObservableObject
{
    /// <summary>
    /// A column shows until something hides it.
    /// </summary>
    [ObservableProperty] private bool _isShown = true;
    /// <summary>
    /// Note defaults to empty, so a column has a note only when one is given; a null Note would
    /// throw here.
    /// </summary>
    public bool HasNote => Note.Length > 0;
    public required string Heading { get; init; }

    /// <summary>
    /// The rows the grid shows.
    /// </summary>
    public ObservableCollection<ChooserRow> Rows { get; } = new();

    /// <summary>What the column is worth that no swatch says.</summary>
    public string Note { get; init; } = "";

    public bool ShowsLink { get; init; }

    /// <summary>The group's own swatches, in its order - what picking goes by.</summary>
    public required IReadOnlyList<ChooserRow> All { get; init; }
    public required RosterEditorViewModel Page { get; init; }
}
