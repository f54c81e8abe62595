using CommunityToolkit.Mvvm.Input;
using Alrovio.App.Services;

namespace Alrovio.App.ViewModels;

/// <summary>One tappable tile in the place view.  A tile shows its
/// venue number and the name <see cref="ArenaMod.PlaceName"/> gives
/// that number; tapping a tile runs <see cref="Pick"/>.</summary>
public sealed class ArenaPlaceTile
{
    /// <summary>The name for this tile's number
    /// (<see cref="ArenaMod.PlaceName"/>).</summary>
    public string Name => ArenaMod.PlaceName(Venue);

    /// <summary>The place number.</summary>
    public required int Venue { get; init; }

    /// <summary>This venue has been picked.</summary>
    public required bool IsPicked { get; init; }

    /// <summary>Who has it, already rendered for the tile.
    /// Empty when nobody has it.</summary>
    public required string Who { get; init; }

    /// <summary>I'm standing here.</summary>
    public required bool IsHere { get; init; }

    /// <summary>Someone has this venue.</summary>
    public bool HasWho => Who.Length > 0;

    /// <summary>
    /// Required, so no tile exists without a command. The tile never checks IsPicked or IsHere
    /// before it runs, so any rule about when picking is allowed must live in the supplied command.
    /// </summary>
    public required IRelayCommand Pick { get; init; }
}
