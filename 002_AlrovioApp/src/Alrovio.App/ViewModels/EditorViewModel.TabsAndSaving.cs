/*
 * Holds part of the editor's observable state: the open tab and role, the compare and context
 * views, the save status, the check totals, the sound-copy picker and the prompts about unsaved
 * edits. The CommunityToolkit source generator writes each partial property's body and raises
 * PropertyChanged when its value changes. Each NotifyPropertyChangedFor attribute also raises
 * change for a named dependent property, so bound views refresh those without being set
 * themselves.
 */
using System.Collections.Generic;
using Alrovio.App.Services;
using Alrovio.Core;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alrovio.App.ViewModels;

/// <summary>
/// Edit half of the MVVM front: playback, timing, move and animation
/// adjustment, sounds, rating and the per-move checks.
/// </summary>
public partial class EditorViewModel : ObservableObject, ICameraEditor, IPoser
{
    [ObservableProperty]
    public partial string LineUpAt { get; set; } = "";

    [ObservableProperty]
    public partial string CompareNote { get; set; } = "vs";

    /// <summary>
    /// Starts as an empty list rather than null, so bindings can enumerate it before anything is
    /// assigned.
    /// </summary>
    [ObservableProperty]
    public partial IReadOnlyList<DrawnWrestler> Ghosts { get; set; } = [];

    [ObservableProperty]
    public partial string CompareNow { get; set; } = "";

    /// <summary>Whether the context/timeline strip is shown at all, or only the move itself.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(JustTheMove))]
    [NotifyPropertyChangedFor(nameof(ShowContext))]
    [NotifyPropertyChangedFor(nameof(ShowTimeline))]
    public partial bool WithContext { get; set; }

    /// <summary>The move chain viewer's state when open.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowContext))]
    [NotifyPropertyChangedFor(nameof(ShowTimeline))]
    public partial ContextView? Chain { get; set; }

    [ObservableProperty]
    public partial string Scenario { get; set; } = "scenario";

    [ObservableProperty]
    public partial string NowTitle { get; set; } = "";

    /// <summary>
    /// The property has the same name as its type, and C# resolves ViewBox.Full() here to the
    /// type's static member.
    /// </summary>
    [ObservableProperty]
    public partial ViewBox ViewBox { get; set; } = ViewBox.Full();

    [ObservableProperty]
    public partial LoadedAnimation Animation { get; set; } = LoadedAnimation.Default;

    /// <summary>
    /// The initial choice comes from the factory rather than a constructor.
    /// </summary>
    [ObservableProperty]
    public partial PartChoice SelectedPart { get; set; } = PartChoice.ForRole(-1);

    /// <summary>One of "move", "animation", "sounds", "pose", "face" or "context".</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMoveTab))]
    [NotifyPropertyChangedFor(nameof(IsAnimationTab))]
    [NotifyPropertyChangedFor(nameof(IsSoundsTab))]
    [NotifyPropertyChangedFor(nameof(IsPoseTab))]
    [NotifyPropertyChangedFor(nameof(IsFaceTab))]
    [NotifyPropertyChangedFor(nameof(ShowSections))]
    [NotifyPropertyChangedFor(nameof(IsContextTab))]
    [NotifyPropertyChangedFor(nameof(ShowRoleChips))]
    [NotifyPropertyChangedFor(nameof(ShowUnusedRow))]
    [NotifyPropertyChangedFor(nameof(ShowContext))]
    [NotifyPropertyChangedFor(nameof(ShowTimeline))]
    [NotifyPropertyChangedFor(nameof(PoseInput))]
    [NotifyPropertyChangedFor(nameof(PosedIndex))]
    public partial string Tab { get; set; } = "move";

    /// <summary>
    /// RoleIndex notifies no dependent properties, so anything derived from it must be refreshed
    /// elsewhere.
    /// </summary>
    [ObservableProperty]
    public partial int RoleIndex { get; set; }

    [ObservableProperty]
    public partial bool ShowUnused { get; set; }

    // Save state and check totals.

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SavedText))]
    public partial bool Dirty { get; set; }

    /// <summary>
    /// Defaults to the construction time in UTC. Changing it or Dirty raises SavedText, so the save
    /// label tracks both.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SavedText))]
    public partial System.DateTime SavedAt { get; set; } = System.DateTime.UtcNow;

    /// <summary>
    /// ToFix and ToLook raise the same four dependents, so ChecksText, ChecksOk, ChecksFix and
    /// ChecksLook refresh whenever either count changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ChecksText))]
    [NotifyPropertyChangedFor(nameof(ChecksOk))]
    [NotifyPropertyChangedFor(nameof(ChecksFix))]
    [NotifyPropertyChangedFor(nameof(ChecksLook))]
    public partial int ToFix { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ChecksText))]
    [NotifyPropertyChangedFor(nameof(ChecksOk))]
    [NotifyPropertyChangedFor(nameof(ChecksFix))]
    [NotifyPropertyChangedFor(nameof(ChecksLook))]
    public partial int ToLook { get; set; }

    [ObservableProperty]
    public partial bool ShowChecks { get; set; }

    // Copying the sounds over from another entry.

    [ObservableProperty]
    public partial bool CopyingSounds { get; set; }

    [ObservableProperty]
    public partial string CopySearch { get; set; } = "";

    /// <summary>
    /// Null means no source entry is picked yet.
    /// </summary>
    [ObservableProperty]
    public partial SoundSource? CopyPick { get; set; }

    // Asking what to do with unsaved edits.

    [ObservableProperty]
    public partial bool AskingUnsaved { get; set; }

    [ObservableProperty]
    public partial bool AskingTest { get; set; }

    /// <summary>
    /// Null until a slot is chosen. The property shares its type's name in the same way as ViewBox.
    /// </summary>
    [ObservableProperty]
    public partial TestSlot? TestSlot { get; set; }

    /// <summary>
    /// Starts as an empty string, never null.
    /// </summary>
    [ObservableProperty]
    public partial string TestProblem { get; set; } = "";
}
