using System;
using System.Collections.Generic;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Alrovio.App.Services;
using Alrovio.Core.MoveFormat;

namespace Alrovio.App.ViewModels;

/// <summary>One install in the projects list. Member-wrestlers render as a heading row (not selectable).</summary>
public sealed class WhereChoice
{
    public required string Key { get; init; }
    public required string Label { get; init; }
    public bool IsHeading { get; init; }
    public bool IsChoosable => !IsHeading;
    public override string ToString() => Label;
}

/// <summary>One attire place of a move - the real screen's cell: a fixed label, and a button that opens the attire names only when there is a choice.</summary>
public sealed partial class AttirePlaceRow : ObservableObject
{
    public const string NotAdded = "Not added";

    public static string Place(int n) => $"Attire {n}";

    /// <summary>
    /// Reverses Place: "Attire 12" gives 12, and NotAdded, a missing number or any other text gives
    /// 0. The slice starts at 7, the length of "Attire ".
    /// </summary>
    public static int NumberOf(string choice) =>
        choice.StartsWith("Attire ") && int.TryParse(choice[7..], out var n) ? n : 0;

    public required int Attire { get; init; }
    public required string Name { get; init; }
    public string Label => $"ATTIRE {Attire} · {Name}";
    public required List<string> Choices { get; init; }

    /// <summary>The real screen's lock - one choice shows as its name, and the button leads to nothing.</summary>
    public bool IsFixed => Choices.Count == 1;
    public bool IsChoosable => !IsFixed;

    [ObservableProperty]
    private string _choice = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasWarn))]
    private string _warn = "";
    public bool HasWarn => Warn.Length > 0;

    /// <summary>A real change to the choice - programmatic clears set <c>_choice</c> directly so
    /// they do not run this (the real screen's OnValueChanged is exactly the clicked one).</summary>
    internal Action<AttirePlaceRow, string>? Changed;
    private string _was = "";
    partial void OnChoiceChanged(string value)
    {
        // Changed fires only when the previous choice was non-empty, so the first choice after an
        // empty one reports nothing. Each later change passes the value it replaced, while Choice
        // already holds the new one.
        var old = _was;
        _was = value;
        if (old.Length > 0) Changed?.Invoke(this, old);
    }
}
