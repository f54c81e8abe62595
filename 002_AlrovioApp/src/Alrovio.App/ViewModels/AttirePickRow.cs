using Alrovio.App.Services;
using Alrovio.Core.MoveFormat;
using Avalonia;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
namespace Alrovio.App.ViewModels;

/// <summary>
///     One row in the attire picker: a heading or one attire, Value is what picking it drops into the slot.
/// </summary>
public sealed partial class AttirePickRow : ObservableObject
{
    /// <summary>
    ///     A filter's matches show at once, collapse tells them apart.
    /// </summary>
    [ObservableProperty]
    private bool _isOpen;

    /// <summary>
    /// Starts true so every row is visible until something turns it off.
    /// </summary>
    [ObservableProperty]
    private bool _isShown = true;

    /// <summary>
    ///     The attire the game has in this model, on a custom model — headings open this one instead of a list.
    /// </summary>
    public string GameShort { get; init; } = "";

    /// <summary>
    ///     The game's heading's attires, empty elsewhere.
    /// </summary>
    public List<AttirePickRow> Attires { get; } = [];

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    ///     The three-quarter render.
    /// </summary>
    [ObservableProperty]
    private Bitmap? _thumb;
    public bool IsHeading { get; init; }

    public bool IsWrestler { get; init; }

    public bool IsAttire { get; init; }

    public required string Text { get; init; }

    public string Line { get; init; } = "";

    public string Right { get; init; } = "";

    /// <summary>
    /// Fixed at creation, unlike IsSelected and IsOpen, which change while the picker is open.
    /// </summary>
    public bool IsHere { get; init; }

    /// <summary>
    ///     Where the attire stands now, what picking it wants.
    /// </summary>
    public SlotPlace? Place { get; init; }

    public RosterWrestler? Library { get; init; }

    public int Attire { get; init; }

    public GameAttire? Game { get; init; }

    /// <summary>
    ///     Set on a custom model's attire rows, whose game attire is the list above them and their model
    ///     the heading's game. No Game means it still reads the game attire it was picked from.
    /// </summary>
    public AttirePickRow? Parent { get; init; }

    /// <summary>
    /// Only child rows indent, by 20 on the left. Headings and top-level rows sit flush.
    /// </summary>
    public Thickness Inset => new(Parent is null ? 0 : 20, 0, 0, 0);
}
