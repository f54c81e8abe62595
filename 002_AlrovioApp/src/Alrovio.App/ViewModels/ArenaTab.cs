using System.Collections.Generic;
using System.Collections.ObjectModel;
using Alrovio.App.Services;
using Alrovio.Core;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

// One row of a stage's problem list, with a flag for the fixable ones.
public sealed record ArenaCheck(string Text, bool Fix = true);

/// <summary>One picture slot of a stage: the thumbnail and the
/// page it belongs to.</summary>
public sealed class StageTile
{
    public required PictureKind Kind { get; init; }
    public required string      Label { get; init; }
    public string FileName { get; init; } = "";
    public bool   HasFile => FileName.Length > 0;
    // A slot without a drawable thumbnail shows a text hint instead.
    public Bitmap? Thumb        { get; init; }
    /// <summary>
    /// HasThumb and ShowsNone are always opposites, one for each of the two overlaid views.
    /// </summary>
    public bool    HasThumb     => Thumb is not null;
    public bool    ShowsNone    => Thumb is null;
    /// <summary>
    /// A slot with a file name but no Whose reads "missing". A slot with no file reads "none".
    /// </summary>
    public string  NoneText     => HasFile && !HasWhose ? "missing" : "none";
    public string  Whose        { get; init; } = "";
    public bool    HasWhose     => Whose.Length > 0;

    public required ArenaEditorViewModel Page { get; init; }
}

/// <summary>One picture in a stage's gallery row: a thumbnail, its
/// name and line, and any problem the file carries.</summary>
public sealed partial class StagePictureChoice : ObservableObject
{
    public required string Key      { get; init; }
    public required string Name     { get; init; }
    public required string Line     { get; init; }
    public bool           HasLine   => Line.Length > 0;
    public Bitmap?        Thumb     { get; init; }
    public bool           HasThumb  => Thumb is not null;
    public bool           ShowsNone => Thumb is null;
    public string         Problem   { get; init; } = "";
    public bool           HasProblem => Problem.Length > 0;
    public bool           InUse     { get; init; }

    /// <summary>
    /// These defaults hold when a choice is built without its own sizes.
    /// </summary>
    public double TileWidth  { get; init; } = 156;
    public double ThumbHeight { get; init; } = 80;

    [ObservableProperty] private bool _isSelected;

    public required ArenaEditorViewModel Page { get; init; }
}

/// <summary>One character fold of the gallery: a heading over the
/// rows it shows or hides.</summary>
public sealed partial class StagePictureGroup : ObservableObject
{
    public required string                   Heading { get; init; }
    /// <summary>
    /// All holds every choice of the fold. Rows starts empty and holds the ones it shows.
    /// </summary>
    public required IReadOnlyList<StagePictureChoice> All     { get; init; }

    public ObservableCollection<StagePictureChoice> Rows { get; } = new();

    [ObservableProperty] private bool _isShown = true;
}
