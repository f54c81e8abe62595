using CommunityToolkit.Mvvm.ComponentModel;

namespace Alrovio.App.ViewModels;

/// <summary>
/// One thing to put before the user: a name, a tag on it when there is one, and whether that list has it on.
/// </summary>
public sealed partial class PickChoice : ObservableObject
{
    /// <summary>The name shown.</summary>
    public required string Name { get; init; }

    /// <summary>
    /// What tells two the same Name apart. Null most of the time.
    /// </summary>
    public string? Tag { get; init; }
    /// <summary>
    /// Tag is init-only, so this never changes after creation.
    /// </summary>
    public bool HasTag => Tag != null;

    /// <summary>
    /// A line above the names it stands over: not something to pick, the heading the names under it go to.
    /// </summary>
    public bool IsHeading { get; init; }
    /// <summary>
    /// The opposite of IsHeading; it never changes after creation, since IsHeading is init-only.
    /// </summary>
    public bool IsChoice => !IsHeading;

    /// <summary>What a chooser's window hands back when the user picks this.</summary>
    public object? Value { get; init; }

    /// <summary>Shown but not to be picked.</summary>
    public bool Disabled { get; init; }
    /// <summary>
    /// Disabled is init-only, so this raises no change notice and never needs one.
    /// </summary>
    public bool Enabled => !Disabled;

    /// <summary>Whether the list has this one on.</summary>
    [ObservableProperty] private bool _isOn;

    /// <summary>The readable title shown beside the name.</summary>
    public string Line { get; init; } = "";

    /// <summary>What reads on the right after the title.</summary>
    public string Right { get; init; } = "";

    /// <summary>
    /// What a row's play button does; null for any that has none.
    /// </summary>
    public Action? Play { get; init; }
    /// <summary>
    /// Play is init-only, so a row without a play button never gains one.
    /// </summary>
    public bool HasPlay => Play != null;
}
