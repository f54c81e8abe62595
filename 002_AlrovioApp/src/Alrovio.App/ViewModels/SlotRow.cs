using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using Alrovio.Core.Wrestlers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
namespace Alrovio.App.ViewModels;

// One input token shown as a chip: a face button drawn as its shape in its own colour, or
// anything else as plain text.
public sealed class InputChip
{
    public required string Text { get; init; }                 // the chip's text
    public string? Face { get; init; }                         // a face button's symbol
    public IBrush? Colour { get; init; } = null;               // and its colour

    public bool IsFace => Face is not null;
    public bool IsWord => Face is null;

    // A face button's shape; plain words have none.
    public Geometry? Shape => Face switch
    {
        "□" => IconShapes.Square,
        "✕" => IconShapes.Cross,
        "○" => IconShapes.Circle,
        "△" => IconShapes.Triangle,
        _ => null
    };

    /// <summary>
    /// Of and Shape must list the same four symbols, or a coloured chip draws no shape. Any other
    /// token becomes a plain word.
    /// </summary>
    public static InputChip Of(string token) => token switch
    {
        "□" => new() { Text = token, Face = token, Colour = Brush("#E892D6") },    // purple
        "✕" => new() { Text = token, Face = token, Colour = Brush("#7FB2FF") },    // light blue
        "○" => new() { Text = token, Face = token, Colour = Brush("#FF8A8A") },    // red
        "△" => new() { Text = token, Face = token, Colour = Brush("#7FD99A") },    // green
        _ => new() { Text = MoveSlots.ChipText(token) }
    };

    /// <summary>
    /// The chips are built at once, so the returned list never re-reads the tokens.
    /// </summary>
    public static IReadOnlyList<InputChip> List(IEnumerable<string> tokens) => [.. tokens.Select(Of)];

    // A plain solid brush from a hex colour.
    static IBrush Brush(string colour) => new SolidColorBrush(Color.Parse(colour));
}

// One slot's move, its input and where the move comes from.
public sealed partial class SlotRow : FieldRow
{
    [ObservableProperty] private string _moveName = "";
    [ObservableProperty] private string _source = "";
    /// <summary>
    /// The four Is* flags read SourceKind, so each must be listed here to refresh with it. A new
    /// kind needs adding here too.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsGameMove), nameof(IsYours), nameof(IsMod), nameof(IsMissing))]
    private string _sourceKind = "game";                          // the game's own to start with
    [ObservableProperty] private bool _isEmpty;
    // A slot whose move or input carries the mod's own numbers, which no stock file has.
    [ObservableProperty] private bool _changed;
    [ObservableProperty] private string _was = "";                 // a move the mod set by hand
    // Whether this row is picked in a multi-slot list.
    [ObservableProperty] private bool _selected;
    [ObservableProperty] private bool _shown = true;               // whether the row is shown
    /// <summary>
    /// OpenPicker builds a fresh editor from MakePicker on each open, replacing any earlier one.
    /// </summary>
    [ObservableProperty] private MovePicker? _picker;
    /// <summary>
    /// The comparisons are exact and case-sensitive. A kind outside these four leaves every flag
    /// false.
    /// </summary>
    public bool IsGameMove => SourceKind == "game";
    public bool IsYours    => SourceKind == "yours";
    public bool IsMod      => SourceKind == "mod";
    public bool IsMissing  => SourceKind == "missing";

    public required int Slot { get; init; }
    public required IReadOnlyList<InputChip> Chips { get; init; }              // the input as its chips (the editor's row shows these)
    public required string Situation { get; init; }
    public required Action<SlotRow> Play { get; init; }                        // play this slot's move
    public required Func<SlotRow, MovePicker> MakePicker { get; init; }        // this slot's move editor

    // The play button: plays this slot's move.
    [RelayCommand] private void PlayIt() => Play(this);

    // Open this row's move editor.
    [RelayCommand] private void OpenPicker() => Picker = MakePicker(this);
}
