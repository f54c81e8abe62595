using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using Alrovio.App.Services;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

/// <summary>
/// One light, or the room's ambient colour, as a row in the lighting
/// editor.
/// </summary>
public sealed partial class LightRow : ObservableObject
{
    /// <summary>The page this row is a part of.</summary>
    public required ArenaEditorViewModel Page { get; init; }

    /// <summary>Which of the room's light slots this row shows.</summary>
    public required int Slot { get; init; }

    /// <summary>True for the row that holds the room's ambient colour.</summary>
    public bool IsAmbient => Slot == 3;

    /// <summary>The row's name.</summary>
    public string Label => IsAmbient ? "Ambient" : $"Light {Slot + 1}";

    /// <summary>What the row says when the slot holds nothing.</summary>
    public string EmptyText =>
        IsAmbient ? "Ambient: none" : $"Light {Slot + 1}: none";

    /// <summary>The words on the button that fills an empty slot.</summary>
    public string AddText => IsAmbient ? "+ Add the ambient colour" : "+ Add a light";

    /// <summary>The light this row shows, or none.</summary>
    public ArenaLight? Light { get; private set; }

    [ObservableProperty]
    private bool _isEmpty;

    [ObservableProperty]
    private string _kindName;

    /// <summary>The kinds a light there might be turned into.</summary>
    [ObservableProperty]
    private IReadOnlyList<string> _kinds =
    [
        "directional",
        "point",
        "camera",
    ];

    [ObservableProperty]
    private IBrush _swatch = Brushes.Black;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ColourOpen))]
    private LightColourEdit? _colourEdit;

    /// <summary>The colour picker is open.</summary>
    public bool ColourOpen => ColourEdit is not null;

    [ObservableProperty]
    private string _line = "";

    /// <summary>Edit, opened or closed.</summary>
    public string EditWord => EditOpen ? "Edit ▾" : "Edit ▸";

    /// <summary>
    /// False when the slot holds no light.
    /// </summary>
    public bool IsPoint => Light?.Kind == LightKind.Point;

    public bool IsDirectional => Light?.Kind == LightKind.Directional;

    public bool HasWhere => IsPoint || IsDirectional;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EditWord))]
    private bool _editOpen;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MomentKey))]
    private bool _thisMoment;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MomentKey))]
    private int? _pickedKey;

    /// <summary>Set while the row is refreshed, so boxes are not re-typed.</summary>
    internal bool ShowingEdit;

    [ObservableProperty]
    private string _momentText = "";

    [ObservableProperty]
    private string _whereAt = "";

    [ObservableProperty]
    private string _heightText = "";

    [ObservableProperty]
    private string _reachText = "";

    [ObservableProperty]
    private string _fullText = "";

    [ObservableProperty]
    private string _zeroText = "";

    [ObservableProperty]
    private string _repeatsText = "";

    /// <summary>Numbers, opened or closed.</summary>
    public string NumbersWord => NumbersOpen ? "Numbers ▾" : "Numbers ▸";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NumbersWord))]
    private bool _numbersOpen;

    [ObservableProperty]
    private string _clockLine = "";

    /// <summary>True when the light changes over time.</summary>
    public bool Changing => Light is not null && LightWords.Changes(Light);

    public bool Steady => !Changing;

    /// <summary>The moment this row has taken hold of, if it has one.</summary>
    public LightKeyRow? MomentKey =>
        ThisMoment && PickedKey is { } i && i < Keys.Count ? Keys[i] : null;

    /// <summary>One row for each moment of the change.</summary>
    public ObservableCollection<LightKeyRow> Keys { get; } = [];

    /// <summary>Raised when the drawing should be made again.</summary>
    public event Action? Redraw;

    /// <summary>Asks for the drawing to be made again.</summary>
    internal void DrawAgain() => Redraw?.Invoke();

    /// <summary>Set while the kind box is being filled in, so it is not taken as a change.</summary>
    public bool Showing { get; set; }

    /// <summary>Whether the clock is running, said in the play button's words.</summary>
    public string PlayWord => Page.View.PlayLights ? "▶ Play" : "⏸ Pause";

    [RelayCommand]
    private void ToggleEdit() => Page.ToggleEdit(this);

    /// <summary>
    /// Setting ThisMoment runs OnThisMomentChanged, which tells the page.
    /// </summary>
    [RelayCommand] private void AllOfIt() => ThisMoment = false;
    [RelayCommand] private void OneMoment() => ThisMoment = true;
    [RelayCommand] private void Play() => Page.PlayLightsCommand.Execute(null);
    [RelayCommand] private void MakeChange() => Page.MakeChange(this);
    [RelayCommand] private void AddMoment() => Page.AddMoment(this);
    [RelayCommand] private void RemoveMoment() => Page.RemoveMoment(this);

    /// <summary>The wheel, for the moment this row has taken hold of.</summary>
    [RelayCommand]
    private void PickMomentColour()
    {
        // The wheel opens only when a moment has been picked.
        if (PickedKey is { } k)
            Page.ToggleColour(Slot, k);
    }

    [RelayCommand]
    private void ShowCopy() => Page.ShowCopyLight(this);

    /// <summary>
    /// Fills every box with the light it stands for.
    /// </summary>
    /// <remarks>
    /// Boxes that are being typed in are left alone.
    /// </remarks>
    internal void ShowEdit(ArenaLight? light)
    {
        // Every box set below raises its own change handler. The flag stays up until all of them
        // are written, so those writes can be told apart from typing.
        ShowingEdit = true;
        Light = light;
        if (light is null)
        {
            EditOpen = false;
            PickedKey = null;
        }
        else
        {
            // A moment removed since the last refresh can leave the pick past the end. It moves to
            // the last moment, so with four moments left a pick of 5 becomes 3.
            if (PickedKey is { } p && p >= light.Keys.Count)
                PickedKey = light.Keys.Count - 1;
            // A light that does not change has no moments to take hold of, so the row goes back to
            // every moment.
            if (!LightWords.Changes(light))
            {
                ThisMoment = false;
                PickedKey = null;
            }

            var shown = Page.Shown(this);
            MomentText = ThisMoment && PickedKey is { } i
                ? "At " + LightWords.Seconds(light.Keys[i].T) : "";
            WhereAt = ThisMoment && PickedKey is { } j
                ? "At " + LightWords.Seconds(light.Keys[j].T) + ": "
                  + (light.Kind == LightKind.Point
                      ? LightWords.Place(shown.At)
                      : LightWords.From(shown.At))
                : "";
            HeightText = light.Kind == LightKind.Point
                ? LightWords.Height(shown.At) : "";
            if (light.Kind == LightKind.Point)
            {
                var (middle, corners, toOnly) = LightWords.Reach(shown);
                // Turns a fraction into a whole percent with no culture's separators, so 0.4 gives
                // "40".
                static string P(double v) =>
                    Math.Round(100 * v).ToString(CultureInfo.InvariantCulture);
                // The corner range is compared after rounding. Corners of 0.404 and 0.396 both
                // give "40", so the text reads "Corners 40 %" with no "to".
                ReachText = $"Ring's middle {P(middle)} %   Corners {P(corners)}"
                    + (P(corners) == P(toOnly) ? "" : " to " + P(toOnly)) + " %";
                // The number boxes are not overwritten while they are being typed in.
                if (!Page.TypingReach(this))
                {
                    // "0.#" keeps at most one decimal, so 2.0 shows "2" and 2.46 shows "2.5".
                    FullText = shown.Full.ToString("0.#", CultureInfo.InvariantCulture);
                    ZeroText = shown.Zero.ToString("0.#", CultureInfo.InvariantCulture);
                }
            }

            // Loop 300 gives "2.50".
            if (!Page.TypingRepeats(this))
                RepeatsText = (light.Loop / 120.0)
                    .ToString("0.00", CultureInfo.InvariantCulture);
        }

        // These values are worked out from Light, which raises nothing when it is set, so the view
        // is told about them by hand.
        foreach (var p in new[]
        {
            nameof(IsPoint), nameof(IsDirectional), nameof(HasWhere), nameof(Changing),
            nameof(Steady), nameof(MomentKey), nameof(PlayWord),
        })
            OnPropertyChanged(p);

        ShowingEdit = false;
        // Called after the flag is cleared, so drawing sees the row as it now stands.
        DrawAgain();
    }

    /// <summary>Tells the view the play button's words may have changed.</summary>
    internal void PlayChanged() => OnPropertyChanged(nameof(PlayWord));

    [RelayCommand]
    private void Add() => Page.AddLight(this);

    [RelayCommand]
    private void Remove() => Page.RemoveLight(this);

    [RelayCommand]
    private void ToggleNumbers() => NumbersOpen = !NumbersOpen;

    [RelayCommand]
    private void PickColour() => Page.ToggleColour(Slot, null);

    /// <summary>
    /// The light marks are drawn again whenever the edit panel, the colour picker or the numbers
    /// panel opens or closes.
    /// </summary>
    partial void OnEditOpenChanged(bool value) => Page.ShowLightMarks();

    /// <summary>
    /// Changing between Every moment and Just this one draws what its
    /// numbers stand for again.
    /// </summary>
    partial void OnThisMomentChanged(bool value) => Page.MomentModeChanged(this);

    partial void OnFullTextChanged(string value) => Page.ReachTyped(this);

    partial void OnZeroTextChanged(string value) => Page.ReachTyped(this);

    partial void OnRepeatsTextChanged(string value) => Page.RepeatsTyped(this);

    partial void OnKindNameChanged(string value)
    {
        // A null name is never passed on as a kind.
        if (!Showing && value is not null)
            Page.ChangeLightKind(this, value);
    }

    partial void OnColourEditChanged(LightColourEdit? value) => Page.ShowLightMarks();

    partial void OnNumbersOpenChanged(bool value) => Page.ShowLightMarks();
}
