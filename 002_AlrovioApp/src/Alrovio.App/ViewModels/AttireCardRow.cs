using Alrovio.App.Services;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
namespace Alrovio.App.ViewModels;

/// <summary>
///     One of a project's attires, or its add-an-attire tile: what every style reads from one place.
/// </summary>
public sealed partial class AttireCardRow : ObservableObject
{
    [ObservableProperty]
    private Bitmap? _picture;

    /// <summary>
    ///     The slot badge's icon.
    /// </summary>
    [ObservableProperty]
    private Bitmap? _icon;

    /// <summary>
    ///     Off means the circle's empty: no logo, or the pack off. Save warns before a new card starts one.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NoLogo))]
    private Bitmap? _logo;

    /// <summary>
    /// Index is zero-based. Label and Number add one, so Index 0 reads "ATTIRE 1" and "1".
    /// </summary>
    public required int Index { get; init; }

    public string Name { get; init; } = "";

    public string Of { get; init; } = "";

    public string Source { get; init; } = "";

    public string Story { get; init; } = "";

    /// <summary>
    /// Warn is settable after creation, unlike the init-only texts around it. HasWarn reads it on
    /// each get.
    /// </summary>
    public string Warn { get; set; } = "";

    /// <summary>
    ///     Off on a program Open's new profile, rows there swap their Name for "New" and leave Story empty.
    /// </summary>
    public bool IsAttire { get; init; }

    public bool IsAdd { get; init; }

    public string Label => $"ATTIRE {Index + 1}";

    public string Number => (Index + 1).ToString();

    /// <summary>
    /// Attire rows always show. Any other row shows only through IsFree, meaning it is the add tile
    /// or has a story.
    /// </summary>
    public bool IsRowShown => IsAttire || IsFree;

    /// <summary>
    ///     The add card sits ahead of the customs, only the built-ins have the note.
    /// </summary>
    public bool IsCustom { get; init; }

    public bool HasStory => Story.Length > 0;

    /// <summary>
    ///     No button on a built-in: in the game the attire's there.
    /// </summary>
    public bool CanRemove { get; init; }

    public bool HasWarn => Warn.Length > 0;

    /// <summary>
    ///     The pack whose off state the warning's button starts on, null without one.
    /// </summary>
    public InstalledCopy? FixCopy { get; set; }

    /// <summary>
    /// Empty without a pack. Otherwise the pack's name is upper-cased invariantly, so the button
    /// text doesn't shift with culture.
    /// </summary>
    public string FixText => FixCopy is null ? "" : $"Turn on {FixCopy.Name.ToUpperInvariant()}";

    /// <summary>
    ///     The older version it covers, null while it doesn't look like one.
    /// </summary>
    public string? UpdateFolder { get; init; }

    public bool HasUpdate => UpdateFolder is not null;

    /// <summary>
    ///     Master's built-ins and a card's story speak it, the rest read "Custom".
    /// </summary>
    public bool IsFree => !IsAttire && (IsAdd || HasStory);

    public ModelTurntable? Turntable { get; set; }

    public bool HasTurntable => Turntable is not null;

    /// <summary>
    /// Raised along with Logo through the attribute on _logo, so a binding on NoLogo follows logo
    /// changes.
    /// </summary>
    public bool NoLogo => Logo is null;
}
