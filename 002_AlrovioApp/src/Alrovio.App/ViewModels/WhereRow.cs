using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Alrovio.App.Services;

namespace Alrovio.App.ViewModels;

/// <summary>One line with a decision about it: who has which attire.</summary>
public sealed partial class WhereRow : ObservableObject
{
    public bool IsArena { get; init; }

    public required string Name { get; init; }

    public required string Line { get; init; }

    /// <summary>Who has which attire, for one stage.</summary>
    public ObservableCollection<AttirePlaceRow> AttireRows { get; } = [];
    public required List<WhereChoice> Choices { get; init; }

    public WhereChoice? Picked
    {
        // Picked has no field of its own and is found again from Choice. Headings never match, and
        // a Choice with no matching entry gives null.
        get => Choices.FirstOrDefault(c => !c.IsHeading && c.Key == Choice);
        set
        {
            // A heading or null leaves Choice unchanged.
            if (value is not null && !value.IsHeading) Choice = value.Key;
            else OnPropertyChanged(nameof(Picked));   // put the tick back, as before
        }
    }

    [ObservableProperty] private bool _hasAttireRows;
    [ObservableProperty] private bool _isTaken;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasStageWarn))]
    private string _stageWarn = "";
    /// <summary>
    /// This is computed from StageWarn, which raises it on each change.
    /// </summary>
    public bool HasStageWarn => StageWarn.Length > 0;

    [ObservableProperty]
    private string _after = "";

    [ObservableProperty] private bool _hasAfter;
    public ObservableCollection<AttireCardRow> AfterCards { get; } = [];
    [ObservableProperty] private bool _hasCards;

    /// <summary>What these rows were read for.</summary>
    internal string AttireRowsFor = "";

    [ObservableProperty] private string _choice = "";
    /// <summary>
    /// Result and ResultFor are kept side by side. Nothing here clears them when Choice changes.
    /// </summary>
    internal List<SlotPlace>? Result;
    internal string ResultFor = "";
    /// <summary>The folder these lines were read from (game or standalone),
    /// so placing writes where the reading said.</summary>
    internal string Folder = "";
    internal Action? Changed;
    /// <summary>
    /// Raised only when Choice really differs. The view re-reads Picked before Changed runs.
    /// </summary>
    partial void OnChoiceChanged(string value)
    {
        OnPropertyChanged(nameof(Picked));
        Changed?.Invoke();
    }

    /// <summary>The attires these rows keep, in read order.</summary>
    internal List<int> Attires = [];

    /// <summary>The names the same rows keep.</summary>
    internal List<string> Names = [];
}
