using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

/// <summary>One light set in the group's list. Clicking the row picks it; the note under its
/// name says who is dancing it and how strong these are, which is what tells the sets apart
/// when plain numbers do not.</summary>
public sealed partial class LightSetRow : ObservableObject
{
    public required int Index { get; init; }

    /// <summary>Who dances with this set, and how strong the strongest of them is.</summary>
    public required string Line { get; init; }

    /// <summary>
    /// For example, index 3 shows as "Set 3".
    /// </summary>
    public string Title => $"Set {Index}";
    public bool Missing { get; init; }
    public bool Nobody { get; init; }

    [ObservableProperty] private bool _isSelected;

    public required ArenaEditorViewModel Page { get; init; }

    [RelayCommand]
    private void Pick() => Page.SelectLightSet(Index);
}
