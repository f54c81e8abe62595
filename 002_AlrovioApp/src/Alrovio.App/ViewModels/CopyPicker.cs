using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

/// <summary>One set you could copy into. A character with nothing to copy arrives already
/// disabled instead of going through the window and failing.</summary>
public sealed partial class CopyChoice : ObservableObject
{
    public required int Set { get; init; }
    public required string Name { get; init; }
    public required string Line { get; init; }
    public bool Enabled { get; init; } = true;
    [ObservableProperty] private bool _isTicked;

    public required CopyPicker Picker { get; init; }

    /// <summary>
    /// Every tick or untick recounts, so Count, CanCopy and GoText follow each click.
    /// </summary>
    partial void OnIsTickedChanged(bool value) => Picker.Counted();
}

/// <summary>
/// A window for copying one page's tuning into many sets. The page does the copying, handed
/// the ticked sets through <see cref="Go"/>; the window only decides which.
/// </summary>
public sealed partial class CopyPicker : ObservableObject
{
    public ObservableCollection<CopyChoice> Rows { get; } = new();

    [ObservableProperty] private string _title = "";
    [ObservableProperty] private bool _hasCrowd;

    /// <summary>The page's copy, handed the ticked sets in order.</summary>
    public Action<IReadOnlyList<int>>? Go { get; set; }

    /// <summary>How many are ticked. Recounted when a box is clicked because a checkbox in a
    /// template, written as a binding, does not always say it changed.</summary>
    public int Count => Rows.Count(r => r.IsTicked && r.Enabled);

    public bool CanCopy => Count > 0;

    /// <summary>
    /// For example, 1 gives "Copy to 1 set", 3 gives "Copy to 3 sets", and 0 gives "Copy to 0
    /// sets".
    /// </summary>
    public string GoText => $"Copy to {Count} set{(Count == 1 ? "" : "s")}";

    internal void Counted()
    {
        OnPropertyChanged(nameof(Count));
        OnPropertyChanged(nameof(CanCopy));
        OnPropertyChanged(nameof(GoText));
    }

    [RelayCommand]
    private void TickCrowd()
    {
        // Only ticks enabled sets numbered 2 and up, and never unticks any. Each tick fires its
        // own recount.
        foreach (CopyChoice r in Rows.Where(r => r.Enabled && r.Set >= 2)) r.IsTicked = true;
    }

    /// <summary>
    /// Hands the ticked sets to the page's copy, when any are ticked.
    /// </summary>
    public void Copy()
    {
        // Sets are kept in row order. Ticked rows that are disabled are left out, as in Count.
        // With none left, or no Go, nothing runs.
        List<int> sets = Rows.Where(r => r.IsTicked && r.Enabled).Select(r => r.Set).ToList();
        if (sets.Count > 0) Go?.Invoke(sets);
    }
}
