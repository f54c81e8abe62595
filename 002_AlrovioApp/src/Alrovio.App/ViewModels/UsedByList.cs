using Alrovio.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

/// <summary>One group of a Used by panel: the names that use an item, under a heading that opens and shuts.</summary>
public partial class UsedByGroup : ObservableObject
{
    /// <summary>What the heading counts, in the singular.</summary>
    public required string What { get; init; }

    public required IReadOnlyList<string> Names { get; init; }

    public string? Heading { get; init; }
    public string? EmptyHeading { get; init; }
    public bool HasAny => Names.Count > 0;
    /// <summary>
    /// With 1 name this reads "Used by 1 wrestler" and with 3, "Used by 3 wrestlers". Heading and
    /// EmptyHeading replace the built words when set.
    /// </summary>
    public string Title => Names.Count == 0 ? EmptyHeading ?? $"Not used by any {What}" : Heading ?? $"Used by {Names.Count} {What}{(Names.Count == 1 ? "" : "s")}";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Arrow))] private bool _isOpen;
    public string Arrow => IsOpen ? "▼" : "▶";

    [RelayCommand] private void Toggle() => IsOpen = !IsOpen;
}

/// <summary>The groups of a Used by panel.</summary>
public sealed class UsedByList : System.Collections.ObjectModel.ObservableCollection<UsedByGroup>
{
    /// <summary>Shows the groups, shut unless ALROVIO_SHOT_USEDBY is 1, which opens those with names.</summary>
    public void Show(params UsedByGroup[] groups)
    {
        Clear();
        // Only the exact text "1" opens groups. Unset or any other value leaves them all shut.
        var open = Environment.GetEnvironmentVariable("ALROVIO_SHOT_USEDBY") == "1";
        // A group with no names is always shut.
        foreach (var g in groups) { g.IsOpen = open && g.HasAny; Add(g); }
    }

    /// <summary>Who uses one animation's move.</summary>
    /// <returns>The names of the wrestlers whose moveset has the move, and the roster entries whose profile is one of theirs.</returns>
    public static (List<string> Names, List<string> Folders) OfAnimation(ToolHome home, WorkItem work)
    {
        var name = WrestlerLibrary.MoveName(work);
        var wrestlers = WrestlerLibrary.List(home).Where(p => WrestlerLibrary.MovesetNames(p).Contains(name)).ToList();
        // Roster profiles are matched to these folders ignoring case.
        var folders = wrestlers.Select(p => p.FolderName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return (wrestlers.Select(p => p.Name).ToList(),
                RosterLibrary.WrestlersUsing(home, a => a.Profile != null && folders.Contains(a.Profile)));
    }
}
